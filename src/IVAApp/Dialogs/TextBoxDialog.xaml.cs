namespace IVAApp.Dialogs
{
    using System.Windows;

    /// <summary>
    /// Asks for one line of text.
    /// </summary>
    public partial class TextBoxDialog : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TextBoxDialog"/> class.
        /// </summary>
        /// <param name="text">The text the box starts with.</param>
        public TextBoxDialog(string text)
        {
            this.InitializeComponent();
            this.m_okButton.Content = Strings.T("Ok");
            this.m_cancelButton.Content = Strings.T("Cancel");
            this.m_textBox.Text = text;
            this.m_textBox.SelectAll();
            this.m_textBox.Focus();
        }

        /// <summary>
        /// Gets the text entered.
        /// </summary>
        public string TextResult
        {
            get { return this.m_textBox.Text; }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
