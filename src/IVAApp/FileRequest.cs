/*
 * A file-dialog request sent as a messenger action with a FileResponse callback. The title,
 * directory and open-or-save mode are fixed at construction. The default name, extension and type
 * can be set afterwards, and FilePickerViewModel reads them.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.IO;
using Mirotix.Platform;
using System.Windows;

namespace IVAApp
{
    [Preserve(AllMembers = true)]
    public class FileRequest : NotificationMessageAction<FileResponse>
    {
        public FileRequest(string title, string directory, bool isOpening, Action<FileResponse> callback)
            : base(null, callback)
        {
            Title = title;
            Directory = directory;
            IsOpening = isOpening;
        }

        public String Title { get; private set; }

        public String Directory { get; private set; }

        public bool IsOpening { get; private set; }

        public String DefaultFileName { get; set; }

        public String FileExtension { get; set; }

        public String FileType { get; set; }
    }

}
