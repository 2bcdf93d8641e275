namespace IVAApp.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Edits a tag's name; the name is accepted only while <see cref="Validate"/> allows it.
    /// </summary>
    public partial class TagEditDialog : Window
    {
        private Func<bool> m_validate;

        /// <summary>
        /// Initializes a new instance of the <see cref="TagEditDialog"/> class.
        /// </summary>
        /// <param name="tag">The tag's current name.</param>
        public TagEditDialog(string tag)
        {
            this.InitializeComponent();
            this.m_okButton.Content = Strings.T("Ok");
            this.m_cancelButton.Content = Strings.T("Cancel");
            this.m_updateReportsCheckBox.Content = Strings.T("UpdateReports");
            this.m_textBox.Text = tag;
            this.m_textBox.SelectAll();
            this.m_textBox.Focus();
        }

        /// <summary>
        /// Gets the name entered.
        /// </summary>
        public string TextResult
        {
            get { return this.m_textBox.Text; }
        }

        /// <summary>
        /// Gets or sets the check of the name entered; null accepts any name.
        /// </summary>
        public Func<bool> Validate
        {
            get
            {
                return this.m_validate;
            }

            set
            {
                this.m_validate = value;
                this.UpdateOkButton();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the choice to rename the tag in reports shows.
        /// </summary>
        public bool UpdateReportsVisible
        {
            get { return this.m_updateReportsCheckBox.Visibility == Visibility.Visible; }
            set { this.m_updateReportsCheckBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Gets a value indicating whether the tag is also to be renamed in reports.
        /// </summary>
        public bool UpdateReports
        {
            get { return this.m_updateReportsCheckBox.IsChecked == true; }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.UpdateOkButton();
        }

        private void UpdateOkButton()
        {
            // Called while the page loads too, before the button exists.
            if (this.m_okButton != null)
            {
                this.m_okButton.IsEnabled = this.m_validate == null || this.m_validate();
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
