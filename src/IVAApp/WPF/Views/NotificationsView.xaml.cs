/*
 * Shows notifications and answers its view model's file requests with open or save pickers for
 * text files. It also exposes one shared command that copies a notification to the clipboard. The
 * view model is read from the DataContext the XAML sets, so InitializeComponent must run first.
 */
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using NodaTime;
using System;
using System.Windows;
using System.Windows.Controls;

namespace IVAApp.WPF.Views
{
    /// <summary>
    /// Interaction logic for NotificationsView.xaml
    /// </summary>
    public partial class NotificationsView : UserControl
    {
        /// <summary>
        /// Runs once for the type, so every NotificationsView shares the one command; the copied
        /// text is three lines (title, summary, details) joined by Environment.NewLine as {3}.
        /// </summary>
        static NotificationsView()
        {
            CopyNotificationTextCommand = new RelayCommand<NotificationViewModel>(vm =>
            {
                Clipboard.SetText(string.Format("{0}{3}{1}{3}{2}", vm.Title, vm.Summary, vm.Details, Environment.NewLine));
            });
        }

        #region Construction

        public NotificationsView()
        {
            InitializeComponent();
            // The as-cast yields null when the DataContext is not a NotificationsViewModel, and
            // the next line then throws, so the XAML must supply that view model.
            m_vm = DataContext as NotificationsViewModel;
            m_vm.FileRequest += OnFileRequest;
        }

        #endregion
        #region Events

        /// <summary>
        /// The casts require the tooltip's source to be a ContentPresenter whose Content is a
        /// NotificationViewModel; that item's FireCreatedRelativePropertyChanged runs just before
        /// the tooltip opens.
        /// </summary>
        private void OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            ((NotificationViewModel)((ContentPresenter)e.Source).Content).FireCreatedRelativePropertyChanged();
        }

        private void OnFileRequest(object sender, FileRequest request)
        {
            if (request.IsOpening)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = request.Title;
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dlg.Multiselect = false;
                // Yields "<text files> (*.txt)|*.txt|<all files> (*.*)|*.*"; the response is sent
                // only if the user confirms the picker.
                dlg.Filter = String.Format("{0} (*.txt)|*.txt|{1} (*.*)|*.*", Strings.T("TextFiles"), Strings.T("AllFiles"));
                if (dlg.ShowDialog(Application.Current.MainWindow) == true)
                {
                    request.Execute(new FileResponse() { FileName = dlg.FileName });
                }
            }
            else // Saving
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Title = request.Title;
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dlg.Filter = String.Format("{0} (*.txt)|*.txt|{1} (*.*)|*.*", Strings.T("TextFiles"), Strings.T("AllFiles"));
                dlg.DefaultExt = ".txt";
                dlg.AddExtension = true;
                if (dlg.ShowDialog(Application.Current.MainWindow) == true)
                {
                    request.Execute(new FileResponse() { FileName = dlg.FileName });
                }
            }
        }
        #endregion
        #region Properties
        public static RelayCommand<NotificationViewModel> CopyNotificationTextCommand { get; protected set; }
        #endregion
        #region Data

        NotificationsViewModel m_vm;

        #endregion
    }
}
