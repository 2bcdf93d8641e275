using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using IVAApp.Dialogs;

namespace IVAApp.WPF.Views
{
    /// <summary>
    /// Interaction logic for ReportView.xaml
    /// </summary>
    public partial class ReportView : UserControl
    {
        #region Construction

        public ReportView()
        {
            InitializeComponent();
            // DataContext must already be a ReportViewModel, set in the markup.
            m_vm = (ReportViewModel)DataContext;
            m_vm.FileRequest += OnFileRequest;
            // EditCommand sets EditingItem, then builds the item's edit view model in the
            // background; the edit dialog opens once that view model arrives.
            m_vm.PropertyChanged += OnViewModelPropertyChanged;
        }

        #endregion
        #region Events

        private void OnFileRequest(object sender, FileRequest request)
        {
            // The request names its kind: report bundles (".zip"), which open as old reports
            // (".rpt") too, or the PDF of the site test report.
            string patterns = "*" + request.FileExtension;
            if (request.IsOpening && request.FileExtension == AppResources.ReportFileExtension)
            {
                patterns += ";*" + AppResources.OldReportFileExtension;
            }
            string filter = String.Format("{0} ({1})|{1}", request.FileType, patterns);

            if (request.IsOpening)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = request.Title;
                dlg.InitialDirectory = request.Directory;
                dlg.Multiselect = false;
                dlg.Filter = filter;
                if (dlg.ShowDialog(Application.Current.MainWindow) == true)
                {
                    request.Execute(new FileResponse() { FileName = dlg.FileName });
                }
            }
            else // Saving
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Title = request.Title;
                dlg.InitialDirectory = request.Directory;
                dlg.FileName = request.DefaultFileName ?? String.Empty;
                dlg.Filter = filter;
                dlg.DefaultExt = request.FileExtension;
                dlg.AddExtension = true;
                if (dlg.ShowDialog(Application.Current.MainWindow) == true)
                {
                    // A full path: the view model's Path.Combine with its directory keeps it.
                    request.Execute(new FileResponse() { FileName = dlg.FileName });
                }
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "EditingItem")
            {
                return;
            }

            // Hooked at once, before EditCommand starts building the edit view model.
            if (m_editingItem != null)
            {
                m_editingItem.PropertyChanged -= OnEditingItemPropertyChanged;
            }
            m_editingItem = m_vm.EditingItem;
            if (m_editingItem != null)
            {
                m_editingItem.PropertyChanged += OnEditingItemPropertyChanged;
            }

            // Editing that ends without the dialog (Clear, Open, a tag renamed in the report)
            // closes the dialog of the item.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (m_editDialog != null && m_editDialogItem != m_vm.EditingItem)
                {
                    m_editDialog.Close();
                }
            }));
        }

        private void OnEditingItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Raised on the worker thread that built the edit view model.
            var item = (ReportItemViewModel)sender;
            var editVM = item.EditViewModel;
            if (e.PropertyName == "EditViewModel" && editVM != null)
            {
                Dispatcher.BeginInvoke(new Action(() => ShowEditDialog(item, editVM)));
            }
        }

        private void ShowEditDialog(ReportItemViewModel item, ReportItemEditViewModel editVM)
        {
            // Editing may have ended before the edit view model arrived.
            if (m_vm.EditingItem != item || item.EditViewModel != editVM)
            {
                return;
            }

            var dlg = new ReportItemEditDialog(editVM);
            dlg.Owner = Application.Current.MainWindow;
            m_editDialog = dlg;
            m_editDialogItem = item;
            dlg.ShowDialog();
            if (m_editDialog == dlg)
            {
                m_editDialog = null;
                m_editDialogItem = null;
            }
        }

        private void OnMoveUpClick(object sender, RoutedEventArgs e)
        {
            MoveItem((ReportItemViewModel)((FrameworkElement)sender).DataContext, -1);
        }

        private void OnMoveDownClick(object sender, RoutedEventArgs e)
        {
            MoveItem((ReportItemViewModel)((FrameworkElement)sender).DataContext, 1);
        }

        private void MoveItem(ReportItemViewModel item, int offset)
        {
            int oldIndex = m_vm.Items.IndexOf(item);
            int newIndex = oldIndex + offset;
            if (oldIndex < 0 || newIndex < 0 || newIndex >= m_vm.Items.Count)
            {
                return;
            }
            var args = new ReorderArgs(oldIndex, newIndex);
            if (m_vm.ReorderCommand.CanExecute(args))
            {
                m_vm.ReorderCommand.Execute(args);
            }
        }

        #endregion
        #region Data

        ReportViewModel m_vm;
        ReportItemViewModel m_editingItem;
        ReportItemEditDialog m_editDialog;
        ReportItemViewModel m_editDialogItem;

        #endregion
    }

    /// <summary>
    /// Loads a report image, a file path or the PNG bytes of a plot preview, wholly into memory:
    /// the bundle deletes and rewrites the files shown, which a file held open by the image would
    /// stop, and a file written again under the same name must not come from the image cache.
    /// </summary>
    public class ReportImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var bytes = value as byte[];
            var path = value as string;
            if (bytes == null && (String.IsNullOrEmpty(path) || !File.Exists(path)))
            {
                return null;
            }
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                if (bytes != null)
                {
                    image.StreamSource = new MemoryStream(bytes);
                }
                else
                {
                    image.UriSource = new Uri(Path.GetFullPath(path));
                }
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                // A file that can't be read as a picture shows nothing.
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
