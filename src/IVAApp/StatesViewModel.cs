using GalaSoft.MvvmLight;
using System;
using System.IO;
using Mirotix.Platform;

namespace IVAApp
{
    /// <summary>
    /// Opens, saves, shares and resets the instrument state (the user state, kept in .ivs files).
    /// </summary>
    [Preserve(AllMembers = true)]
    public class StatesViewModel : ViewModelBase
    {
        public event EventHandler<FileRequest> FileRequest;

        public StatesViewModel()
        {
        }

        /// <summary>
        /// Asks for a state file and imports it in place of the current state.
        /// </summary>
        public void OpenState()
        {
            if (!AppResources.Permitter.RequestStoragePermission())
            {
                return;
            }

            Directory.CreateDirectory(AppResources.StatesDirectory);

            FireFileRequest(new FileRequest(
                Strings.T("InstrumentStates_OpenState"),
                AppResources.StatesDirectory,
                true,
                (FileResponse fileResponse) =>
                {
                    FileReceiver.ImportUserState(Path.Combine(AppResources.StatesDirectory, fileResponse.FileName));
                })
                {
                    FileExtension = AppResources.StateFileExtension,
                    FileType = Strings.T("InstrumentStates_StateFiles")
                });
        }

        /// <summary>
        /// Asks for a file name and exports the current state to it.
        /// </summary>
        public void SaveState()
        {
            if (!AppResources.Permitter.RequestStoragePermission())
            {
                return;
            }

            Directory.CreateDirectory(AppResources.StatesDirectory);

            FireFileRequest(new FileRequest(
                Strings.T("InstrumentStates_SaveState"),
                AppResources.StatesDirectory,
                false,
                (FileResponse fileResponse) =>
                {
                    string path = Path.Combine(AppResources.StatesDirectory, fileResponse.FileName);
                    // The check is case-insensitive, so "site.IVS" is kept as is while "site"
                    // becomes "site.ivs".
                    if (!path.ToLower().EndsWith(AppResources.StateFileExtension))
                    {
                        path += AppResources.StateFileExtension;
                    }

                    try
                    {
                        AppResources.ConfigurationManager.ExportUserState(path);
                    }
                    catch (Exception e)
                    {
                        AppResources.NotificationManager.AddSystemExceptonNotification(e, false);
                    }
                })
                {
                    DefaultFileName = "state",
                    FileExtension = AppResources.StateFileExtension,
                    FileType = Strings.T("InstrumentStates_StateFiles")
                });
        }

        /// <summary>
        /// Exports the current state to the temporary directory and hands it to the file sender.
        /// </summary>
        public void ShareState()
        {
            if (!AppResources.Permitter.RequestStoragePermission())
            {
                return;
            }

            Directory.CreateDirectory(AppResources.ExternalTmpDirectory);

            // Sharing always writes to the same file in the temporary directory, overwriting the
            // previous one.
            string path = Path.Combine(AppResources.ExternalTmpDirectory, "state" + AppResources.StateFileExtension);
            AppResources.ConfigurationManager.ExportUserState(path);
            AppResources.FileSender.Send("application/octet-stream", path, Strings.T("InstrumentStates_ShareState"));
        }

        /// <summary>
        /// Replaces the current state with the factory defaults.
        /// </summary>
        public void ResetState()
        {
            AppResources.ConfigurationManager.ResetUserState();
        }

        private void FireFileRequest(FileRequest request)
        {
            EventHandler<FileRequest> handler = this.FileRequest;

            if (handler != null)
            {
                handler(this, request);
            }
        }
    }
}
