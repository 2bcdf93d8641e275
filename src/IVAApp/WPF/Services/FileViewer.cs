namespace IVAApp.WPF.Services
{
    using System.Diagnostics;

    /// <summary>
    /// Opens a file in the program Windows associates with it.
    /// </summary>
    public class FileViewer : IFileViewer
    {
        /// <summary>
        /// Opens the file; the shell picks the program from the file's extension.
        /// </summary>
        /// <param name="type">The MIME type of the file.</param>
        /// <param name="fileName">The file to view.</param>
        public void View(string type, string fileName)
        {
            Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
        }
    }
}
