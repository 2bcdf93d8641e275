/*
 * Supports a file open or save dialog driven by a FileRequest. Assigning Request resets the
 * selection, sets the default file name and lists the files in the request's directory. Typing a
 * name or picking a file updates FileName, which in turn controls whether the OK command is
 * enabled.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mirotix.Platform;

namespace IVAApp
{
    [Preserve(AllMembers = true)]
    public class FilePickerViewModel : ViewModelBase
    {
        FileRequest m_request;
        public FileRequest Request
        {
            get { return m_request; }
            set
            {
                m_request = value;
                // Refresh reads DefaultFileName and Directory from the request, so assigning null
                // here fails inside Refresh.
                Refresh();
                RaisePropertyChanged(() => Request);
                RaisePropertyChanged(() => OkText);
            }
        }

        public String OkText
        {
            get
            {
                if (Request == null)
                    return "";
                // Which text is shown depends on whether the request is for opening or for saving.
                return Strings.T(Request.IsOpening ? "Open" : "Save");
            }
        }

        String m_fileName = "";
        public String FileName
        {
            get
            {
                return m_fileName;
            }
            set
            {
                m_fileName = value;
                RaisePropertyChanged(() => FileName);
                RaisePropertyChanged(() => IsFileNameValid);
                // Re-evaluates the OK command's enabled check, because it depends on
                // IsFileNameValid.
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Escape makes every character in the set literal, so any backslash, slash, colon,
        /// asterisk, question mark, double quote, angle bracket or pipe in the name counts as a
        /// match.
        /// </summary>
        Regex m_invalidFilenameChars = new Regex("[" + Regex.Escape(@"\/:*?""<>|") + "]");
        public bool IsFileNameValid
        {
            get
            {
                // A null, empty or all-whitespace name is invalid, and so is a name like "a:b".
                return !String.IsNullOrWhiteSpace(FileName) && !m_invalidFilenameChars.IsMatch(FileName);
            }
        }

        FileInfo m_selectedFile;
        public FileInfo SelectedFile
        {
            get
            {
                return m_selectedFile;
            }
            set
            {
                m_selectedFile = value;
                // Selecting a file copies its name into FileName; clearing the selection empties
                // FileName.
                FileName = m_selectedFile != null ? m_selectedFile.Name : "";
                RaisePropertyChanged(() => SelectedFile);
            }
        }

        public List<FileInfo> Files { get; private set; }

        public void Refresh()
        {
            SelectedFile = null;
            FileName = m_request.DefaultFileName ?? String.Empty;
            DirectoryInfo info = new DirectoryInfo(Request.Directory);
            // GetFiles lists only the files directly in the directory, not subfolders. It throws
            // if the directory does not exist.
            Files = new List<FileInfo>(info.GetFiles());
            RaisePropertyChanged(() => Files);
        }

        RelayCommand<Action> m_okCommand;
        public RelayCommand<Action> OkCommand
        {
            get
            {
                // The parameter is the action that completes the dialog; OK simply invokes it, and
                // only while the file name is valid.
                return m_okCommand ?? (m_okCommand = new RelayCommand<Action>(
                    (finish) => { finish(); },
                    (finish) => IsFileNameValid));

            }
        }
    }
}
