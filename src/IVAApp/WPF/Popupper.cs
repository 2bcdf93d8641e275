namespace IVAApp.WPF
{
    using System.Threading.Tasks;
    using System.Windows;
    using IVAApp.Controls;
    using Microsoft.Win32;

    /// <summary>
    /// App-level popups as WPF dialogs owned by <see cref="Owner"/>, shown on the user-interface
    /// thread whichever thread asks.
    /// </summary>
    public class Popupper : IPopupper
    {
        /// <summary>
        /// Gets or sets the window that owns the popups.
        /// </summary>
        public Window Owner { get; set; }

        /// <summary>
        /// Shows a message with one button. The texts are string keys, translated here.
        /// </summary>
        public Task Alert(string title, string message, string cancel)
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var messageBox = new SimpleMessageBox
                {
                    Title = Strings.T(title),
                    MessageText = Strings.T(message),
                    MessageBoxType = MessageBoxButton.OK,
                    OkButtonText = Strings.T(cancel),
                    Owner = this.Owner
                };
                messageBox.ShowDialog();
            }).Task;
        }

        /// <summary>
        /// Asks a yes/no question. The texts are string keys, translated here.
        /// </summary>
        /// <returns>True when the user accepts.</returns>
        public Task<bool> Prompt(string title, string message, string accept, string cancel)
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var messageBox = new SimpleMessageBox
                {
                    Title = Strings.T(title),
                    MessageText = Strings.T(message),
                    MessageBoxType = MessageBoxButton.YesNo,
                    YesButtonText = Strings.T(accept),
                    NoButtonText = Strings.T(cancel),
                    Owner = this.Owner
                };
                messageBox.ShowDialog();
                return messageBox.MessageBoxResult == MessageBoxResult.Yes;
            }).Task;
        }

        /// <summary>
        /// Offers a list of actions. The texts come translated.
        /// </summary>
        /// <returns>The text of the chosen action, or null when cancelled.</returns>
        public Task<string> Action(string title, string cancel, string destruction, params string[] buttons)
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var dialog = new SimpleTaskDialog(buttons)
                {
                    Title = title,
                    CancelText = cancel,
                    DestructiveCommand = destruction,
                    Owner = this.Owner
                };
                dialog.ShowDialog();
                return dialog.TaskDialogResult;
            }).Task;
        }

        /// <summary>
        /// Lets the user choose a file to open or save; the request runs only when one is chosen.
        /// </summary>
        public void ChooseFile(FileRequest request)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                string filter = string.Format("{0} (*{1})|*{1}|{2} (*.*)|*.*", request.FileType, request.FileExtension, Strings.T("AllFiles"));
                FileDialog dlg;
                if (request.IsOpening)
                {
                    dlg = new OpenFileDialog() { Multiselect = false };
                }
                else
                {
                    dlg = new SaveFileDialog() { DefaultExt = request.FileExtension, AddExtension = true };
                }

                dlg.Title = request.Title;
                dlg.InitialDirectory = request.Directory;
                dlg.FileName = request.DefaultFileName ?? string.Empty;
                dlg.Filter = filter;
                if (dlg.ShowDialog(this.Owner) == true)
                {
                    request.Execute(new FileResponse() { FileName = dlg.FileName });
                }
            });
        }
    }
}
