namespace IVAApp.WPF.Services
{
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using Microsoft.Win32;

    /// <summary>
    /// Photos on the desktop: no camera to take one with; an existing picture is chosen from a file.
    /// </summary>
    public class Camera : ICamera
    {
        /// <summary>
        /// The desktop has no camera, so the task is cancelled and no photo is taken.
        /// </summary>
        public Task<string> TakePhoto()
        {
            return Task.FromCanceled<string>(new CancellationToken(true));
        }

        /// <summary>
        /// Lets the user choose a picture file.
        /// </summary>
        /// <returns>The chosen file, or null when the user cancels.</returns>
        public Task<string> ChoosePhoto()
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var dlg = new OpenFileDialog();
                dlg.Title = Strings.T("ChoosePhoto");
                dlg.Multiselect = false;
                // Only the formats a report bundle takes (Bundle.AddImage: jpg, jpeg, png).
                dlg.Filter = string.Format("{0} (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png", Strings.T("ChoosePhoto"));
                return dlg.ShowDialog(Application.Current.MainWindow) == true ? dlg.FileName : null;
            }).Task;
        }
    }
}
