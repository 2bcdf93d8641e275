/*
 * Lets Return in the new-tag text box do what clicking the create button does.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IVAApp.WPF.Views
{
    /// <summary>
    /// Interaction logic for TagsPaneView.xaml
    /// </summary>
    public partial class TagsPaneView : UserControl
    {
        public TagsPaneView()
        {
            InitializeComponent();
            m_createTagTextBox.KeyUp += OnCreateTagTextBoxKeyUp;
        }

        #region Private

        private void OnCreateTagTextBoxKeyUp(object sender, KeyEventArgs e)
        {
            // The command runs only if CanExecute allows it, with a null parameter; KeyUp fires
            // once per key release, so one press runs it at most once.
            if (Key.Return == e.Key && m_createTagButton.Command.CanExecute(null))
            {
                m_createTagButton.Command.Execute(null);
            }
        }

        #endregion
    }
}
