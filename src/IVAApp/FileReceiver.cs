using System;
using System.IO;
using IVAApp.Notifications;

namespace IVAApp
{
    /// <summary>
    /// Import received IVS and RPT files.
    /// </summary>
    public class FileReceiver
    {
        public FileReceiver()
        {
        }

        public Action<string, Action> ImportState { get; set; }
        public Action<string, Action<bool>> ImportReport { get; set; }

        /// <summary>
        /// Returns false for unsupported extensions. The extension check ignores case, and the
        /// import itself is handed to the ImportState or ImportReport callback, which must be set.
        /// </summary>
        public bool Receive(string fileName)
        {
            var fileInfo = new FileInfo(fileName);

            switch (fileInfo.Extension.ToLower())
            {
                case ".ivs":
                    // user state files
                    ImportState(fileInfo.Name, 
                        delegate
                        {
                            ImportUserState(fileName);
                        });
                    break;
                case ".rpt":
                case ".zip":
                    // The boolean passed to the callback is the merge option for the report
                    // import.
                    ImportReport(fileInfo.Name, async merge => await AppResources.ReportModel.ImportAsync(fileName, merge));
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Imports a state file in place of the current state; what the upgrade of an older file
        /// changed or refused, or a failure, becomes a notification.
        /// </summary>
        public static void ImportUserState(string fileName)
        {
            try
            {
                var result = AppResources.ConfigurationManager.ImportUserState(fileName);
                foreach (var notification in result.Notifications)
                {
                    AppResources.NotificationManager.AddNotification(notification);
                }
            }
            catch (Exception e)
            {
                AppResources.NotificationManager.AddSystemExceptonNotification(e, false);
            }
        }

    }
}
