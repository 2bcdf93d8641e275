namespace IVAApp.WPF.Services
{
    using System.IO;
    using System.Windows;
    using Microsoft.Win32;

    /// <summary>
    /// Shares a file on the desktop by saving a copy where the user chooses.
    /// </summary>
    public class FileSender : IFileSender
    {
        /// <summary>
        /// Asks where to put a copy of the file and copies it there.
        /// </summary>
        /// <param name="type">The MIME type of the file.</param>
        /// <param name="fileName">The file to share.</param>
        /// <param name="title">The title of the dialog.</param>
        public void Send(string type, string fileName, string title)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                string extension = Path.GetExtension(fileName);
                var dlg = new SaveFileDialog();
                dlg.Title = title;
                dlg.FileName = Path.GetFileName(fileName);
                dlg.Filter = string.Format("{0} (*{1})|*{1}|{2} (*.*)|*.*", type, extension, Strings.T("AllFiles"));
                if (dlg.ShowDialog(Application.Current.MainWindow) == true)
                {
                    File.Copy(fileName, dlg.FileName, true);
                }
            });
        }
    }
}
