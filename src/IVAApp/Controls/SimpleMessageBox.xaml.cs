namespace IVAApp.Controls
{
    using System.Windows;

    /// <summary>
    /// A message box with the button texts given by its caller.
    /// </summary>
    public partial class SimpleMessageBox : Window
    {
        private MessageBoxButton m_messageBoxType;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleMessageBox"/> class, with an OK
        /// button.
        /// </summary>
        public SimpleMessageBox()
        {
            this.InitializeComponent();
            this.YesButtonText = Strings.T("Yes");
            this.NoButtonText = Strings.T("No");
            this.OkButtonText = Strings.T("Ok");
            this.CancelButtonText = Strings.T("Cancel");
            this.MessageBoxType = MessageBoxButton.OK;
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        public string MessageText
        {
            get { return this.m_messageText.Text; }
            set { this.m_messageText.Text = value; }
        }

        /// <summary>
        /// Gets or sets which buttons show. Closing the box without a button gives the result of
        /// its last button: Cancel, No or OK.
        /// </summary>
        public MessageBoxButton MessageBoxType
        {
            get
            {
                return this.m_messageBoxType;
            }

            set
            {
                this.m_messageBoxType = value;
                bool yesNo = value == MessageBoxButton.YesNo || value == MessageBoxButton.YesNoCancel;
                bool cancel = value == MessageBoxButton.OKCancel || value == MessageBoxButton.YesNoCancel;
                this.m_yesButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
                this.m_noButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
                this.m_okButton.Visibility = yesNo ? Visibility.Collapsed : Visibility.Visible;
                this.m_cancelButton.Visibility = cancel ? Visibility.Visible : Visibility.Collapsed;
                this.MessageBoxResult = cancel ? MessageBoxResult.Cancel : (yesNo ? MessageBoxResult.No : MessageBoxResult.OK);
            }
        }

        public string YesButtonText
        {
            get { return (string)this.m_yesButton.Content; }
            set { this.m_yesButton.Content = value; }
        }

        public string NoButtonText
        {
            get { return (string)this.m_noButton.Content; }
            set { this.m_noButton.Content = value; }
        }

        public string OkButtonText
        {
            get { return (string)this.m_okButton.Content; }
            set { this.m_okButton.Content = value; }
        }

        public string CancelButtonText
        {
            get { return (string)this.m_cancelButton.Content; }
            set { this.m_cancelButton.Content = value; }
        }

        /// <summary>
        /// Gets the button the user pressed.
        /// </summary>
        public MessageBoxResult MessageBoxResult { get; private set; }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            this.CloseWith(MessageBoxResult.Yes);
        }

        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            this.CloseWith(MessageBoxResult.No);
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            this.CloseWith(MessageBoxResult.OK);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            this.CloseWith(MessageBoxResult.Cancel);
        }

        private void CloseWith(MessageBoxResult result)
        {
            this.MessageBoxResult = result;
            this.Close();
        }
    }
}
