/*
 * Hosts one mode's view model and turns its requests into windows: configuration dialogs, file
 * pickers, and rename and tag-edit prompts. The constructor builds a ModeViewModel from the given
 * ModeModel, makes it the DataContext and subscribes to its request events, and each handler opens
 * the matching window. The channels, traces, markers, hold and save/load dialogs are modeless and
 * kept in properties on the main window, so every ModeView shares one instance and a repeat
 * request only focuses it. On load, any of those dialogs whose saved state is Normal is reopened.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using IVAApp.Dialogs;
using GalaSoft.MvvmLight.Messaging;

namespace IVAApp.WPF.Views
{
    /// <summary>
    /// Interaction logic for ModeView.xaml
    /// </summary>
    public partial class ModeView : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the value starts at false; ToggleCommandTextVisiblity
        /// flips it.
        /// </summary>
        public static readonly DependencyProperty CommandTextIsVisibleProperty = DependencyProperty.Register("CommandTextIsVisible", typeof(bool), typeof(ModeView));

        #region Properties

        /// <summary>
        /// Casts the application's main window on every read, so an InvalidCastException follows if
        /// that window is not a MainWindow; the shared dialog slots used below live on it.
        /// </summary>
        public MainWindow MainWindow
        {
            get
            {
                return (MainWindow)App.Current.MainWindow;
            }
        }

        public bool CommandTextIsVisible
        {
            get { return (bool)GetValue(CommandTextIsVisibleProperty); }
            set { SetValue(CommandTextIsVisibleProperty, value); }
        }

        /// <summary>
        /// Created on first read and cached in m_toggleCommandTextVisibility, so every binding gets
        /// the same command instance.
        /// </summary>
        public RelayCommand ToggleCommandTextVisiblity
        {
            get 
            {
                    return m_toggleCommandTextVisibility ?? (m_toggleCommandTextVisibility = new RelayCommand(() =>
                    {
                        CommandTextIsVisible = !CommandTextIsVisible;
                    }));
            }
        }

        #endregion
        #region Construction

        public ModeView(ModeModel modeModel)
        {
            // DataContext is set before InitializeComponent so the XAML bindings resolve against
            // the view model as soon as they are created.
            DataContext = m_vm = new ModeViewModel(modeModel);
            InitializeComponent();

            // These nine subscriptions are the only route by which the view model's requests get
            // windows shown from this view.
            m_vm.ChannelsConfigurationRequest += OnChannelsConfigurationRequest;
            m_vm.TracesConfigurationRequest += OnTracesConfigurationRequest;
            m_vm.TraceHoldConfigurationRequest += OnTraceHoldConfigurationRequest;
            m_vm.TraceSaveLoadDialogRequest += OnTraceSaveLoadRequest;
            m_vm.TraceFileChooserRequest += OnTraceFileChooserRequest;
            m_vm.ModeRenameRequest += OnModeRenameRequest;
            m_vm.MarkersConfigurationRequest += OnMarkersConfigurationRequest;
            m_vm.StatesViewModel.FileRequest += OnStateFileRequest;
            m_vm.TagsViewModel.EditTagRequest += OnEditTagRequest;

            // Loaded can fire more than once for a control; a repeated restore does no harm
            // because each handler reuses an open dialog.
            Loaded += OnLoaded;
        }
        #endregion
        #region Events

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A dialog is restored only when its saved info exists and its state is Normal; a null
            // info or any other state leaves it closed. The order is traces, channels, markers,
            // hold, then save/load.
            if ((AppResources.ConfigurationManager.AppState.TracesConfigurationDialogInfo != null) &&
                (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.TracesConfigurationDialogInfo.State))
            {
                OnTracesConfigurationRequest(this, EventArgs.Empty);
            }
            if ((AppResources.ConfigurationManager.AppState.ChannelsConfigurationDialogInfo != null) &&
                (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.ChannelsConfigurationDialogInfo.State))
            {
                OnChannelsConfigurationRequest(this, EventArgs.Empty);
            }
            if ((AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo != null) &&
                (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo.State))
            {
                OnMarkersConfigurationRequest(this, EventArgs.Empty);
            }
            if ((AppResources.ConfigurationManager.AppState.TraceHoldConfigurationDialogInfo != null) &&
                (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.TraceHoldConfigurationDialogInfo.State))
            {
                OnTraceHoldConfigurationRequest(this, EventArgs.Empty);
            }
            if ((AppResources.ConfigurationManager.AppState.TraceSaveLoadDialogInfo != null) &&
                (DialogInfo.DialogState.Normal == AppResources.ConfigurationManager.AppState.TraceSaveLoadDialogInfo.State))
            {
                OnTraceSaveLoadRequest(this, EventArgs.Empty);
            }
        }

        private void OnChannelsConfigurationRequest(object sender, EventArgs e)
        {
            // A null slot means no channels dialog is open; the Closed handler resets it to null,
            // which is what lets a new one be built next time.
            if (MainWindow.ChannelsDialog == null)
            {
                MainWindow.ChannelsDialog = new ChannelsConfigurationDialog(m_vm);
                MainWindow.ChannelsDialog.Owner = Application.Current.MainWindow;
                MainWindow.ChannelsDialog.Closed += (object s, EventArgs ev) => 
                    MainWindow.ChannelsDialog = null;
                // The binding makes the dialog's DataContext follow MainWindow.LastSelectedMode,
                // so it tracks whichever mode was last selected, even after this view's mode is no
                // longer the selected one.
                MainWindow.ChannelsDialog.SetBinding(DataContextProperty, new Binding("LastSelectedMode") { Source = MainWindow });
                MainWindow.ChannelsDialog.Show();
            }
            else
            {
                MainWindow.ChannelsDialog.Focus();
            }
        }

        private void OnTracesConfigurationRequest(object sender, EventArgs e)
        {
            if (MainWindow.TracesDialog == null)
            {
                // Created for the channel selected now, with liveSource set; the binding below
                // then keeps its DataContext on the selected channel of the last selected mode.
                MainWindow.TracesDialog = new TracesConfigurationDialog(m_vm.SelectedChannel, liveSource: true);
                MainWindow.TracesDialog.Owner = Application.Current.MainWindow;
                MainWindow.TracesDialog.Closed += (object s, EventArgs ev) =>
                    MainWindow.TracesDialog = null;
                MainWindow.TracesDialog.SetBinding(DataContextProperty, new Binding("LastSelectedMode.SelectedChannel") { Source = MainWindow });
                MainWindow.TracesDialog.Show();
            }
            else
            {
                MainWindow.TracesDialog.Focus();
            }
        }

        private void OnTraceHoldConfigurationRequest(object sender, EventArgs e)
        {
            if (MainWindow.TraceHoldDialog == null)
            {
                // Unlike the channels, traces and markers dialogs, no DataContext binding is set
                // here, so only the channel passed at construction links it to a mode.
                MainWindow.TraceHoldDialog = new TraceHoldConfigurationDialog(m_vm.SelectedChannel);
                MainWindow.TraceHoldDialog.Owner = Application.Current.MainWindow;
                MainWindow.TraceHoldDialog.Closed += (object s, EventArgs ev) =>
                    MainWindow.TraceHoldDialog = null;
                MainWindow.TraceHoldDialog.Show();
            }
            else
            {
                MainWindow.TraceHoldDialog.Focus();
            }
        }

        private void OnTraceSaveLoadRequest(object sender, EventArgs e)
        {
            if (MainWindow.TraceSaveLoadDialog == null)
            {
                // Reads SelectedTrace of the selected channel at the moment of the request; with
                // no binding set, later selection changes do not reach this dialog from here.
                MainWindow.TraceSaveLoadDialog = new TraceSaveLoadDialog(m_vm.SelectedChannel.SelectedTrace);
                MainWindow.TraceSaveLoadDialog.Owner = Application.Current.MainWindow;
                MainWindow.TraceSaveLoadDialog.Closed += (object s, EventArgs ev) =>
                    MainWindow.TraceSaveLoadDialog = null;
                MainWindow.TraceSaveLoadDialog.Show();
            }
            else
            {
                MainWindow.TraceSaveLoadDialog.Focus();
            }
        }

        private void OnTraceFileChooserRequest(object sender, FileRequest request)
        {
            // IsOpening picks a single-file OpenFileDialog, otherwise a SaveFileDialog; both start
            // in the user's Documents folder.
            if (request.IsOpening)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = request.Title;
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dlg.Multiselect = false;
                // The format yields "<trace files text> (*.csv)|*.csv|<all files text> (*.*)|*.*",
                // which is two filter entries with CSV first and therefore selected by default.
                dlg.Filter = String.Format("{0} (*{1})|*{1}|{2} (*.*)|*.*", Strings.T("TraceSaveLoadDialog_TraceFiles"), ".csv", Strings.T("AllFiles"));
                // ShowDialog returns bool?, and comparing it to true treats false and null alike,
                // so the request gets no response when the user cancels.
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
                dlg.Filter = String.Format("{0} (*{1})|*{1}|{2} (*.*)|*.*", Strings.T("TraceSaveLoadDialog_TraceFiles"), ".csv", Strings.T("AllFiles"));
                dlg.DefaultExt = ".csv";
                dlg.AddExtension = true;
                if (dlg.ShowDialog(Application.Current.MainWindow) == true)
                {
                    request.Execute(new FileResponse() { FileName = dlg.FileName });
                }
            }
        }

        private void OnModeRenameRequest(object sender, NotificationMessageAction<string> e)
        {
            // The dialog is modal and blocks until it closes. The new name goes back through
            // e.Execute only on OK; on cancel, nothing is sent.
            TextBoxDialog dlg = new TextBoxDialog(e.Notification);
            dlg.Title = Strings.T("RenameMode");
            dlg.ShowActivated = true;
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();

            if (dlg.DialogResult == true)
            {
                e.Execute(dlg.TextResult);
            }
        }

        private void OnMarkersConfigurationRequest(object sender, EventArgs e)
        {
            if (MainWindow.MarkersDialog == null)
            {
                MainWindow.MarkersDialog = new MarkersConfigurationDialog(m_vm.SelectedChannel);
                MainWindow.MarkersDialog.Owner = Application.Current.MainWindow;
                MainWindow.MarkersDialog.Closed += (object s, EventArgs ev) =>
                    MainWindow.MarkersDialog = null;
                MainWindow.MarkersDialog.SetBinding(DataContextProperty, new Binding("LastSelectedMode.SelectedChannel") { Source = MainWindow });
                MainWindow.MarkersDialog.Show();
            }
            else
            {
                MainWindow.MarkersDialog.Focus();
            }
        }

        private void OnStateFileRequest(object sender, FileRequest request)
        {
            if (request.IsOpening)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = request.Title;
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dlg.Multiselect = false;
                // This is the same layout as the trace chooser but for state files: "<state files
                // text> (*.ivs)|*.ivs|<all files text> (*.*)|*.*".
                dlg.Filter = String.Format("{0} (*{1})|*{1}|{2} (*.*)|*.*", Strings.T("InstrumentStates_StateFiles"), ".ivs", Strings.T("AllFiles"));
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
                dlg.Filter = String.Format("{0} (*{1})|*{1}|{2} (*.*)|*.*", Strings.T("InstrumentStates_StateFiles"), ".ivs", Strings.T("AllFiles"));
                // Removing the dot leaves "ivs" as the default extension; because AddExtension is
                // set, a name typed as run1 is saved as run1.ivs.
                dlg.DefaultExt = ".ivs".Replace(".", String.Empty);
                dlg.AddExtension = true;
                if (dlg.ShowDialog(Application.Current.MainWindow) == true)
                {
                    request.Execute(new FileResponse() { FileName = dlg.FileName });
                }
            }
        }

        private void OnEditTagRequest(object sender,  NotificationMessageAction<Tuple<string, bool>> e)
        {
            // notification contains the tag name
            m_editTagDialog = new TagEditDialog(e.Notification);
            m_editTagDialog.Title = Strings.T("EditTag");
            // Accepts the text only when it is not blank, differs from the original name and is
            // not already in the user's Tagset. With original "Pump": "Pump" fails as unchanged, "
            // " fails as empty, "Valve" fails if Tagset holds it, and "Pump 2" passes otherwise.
            m_editTagDialog.Validate = () => {
                var empty = string.IsNullOrWhiteSpace(m_editTagDialog.TextResult);
                var exists = m_editTagDialog.TextResult != e.Notification &&
                             AppResources.ConfigurationManager.UserState.Tagset.Any(s => s.Equals(m_editTagDialog.TextResult));
                var unchanged = m_editTagDialog.TextResult == e.Notification;

                return !empty && !exists && !unchanged;
            };

            m_editTagDialog.UpdateReportsVisible = true;
            
            // The result is sent from Closing, while the window still exists, as one tuple of the
            // new name and the UpdateReports choice; nothing is sent unless DialogResult is true.
            m_editTagDialog.Closing += (s, a) => {
                if (m_editTagDialog.DialogResult == true)
                {
                    e.Execute(new Tuple<string, bool>(m_editTagDialog.TextResult, m_editTagDialog.UpdateReports));
                }
            };
            m_editTagDialog.ShowActivated = true;
            m_editTagDialog.Owner = Application.Current.MainWindow;
            
            m_editTagDialog.ShowDialog();
        }

        private void OnPlotMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One notch over the channel's plot moves the selected marker one step.
            if (m_vm.SelectedChannel != null && m_vm.SelectedChannel.SelectedTrace != null)
            {
                // Delta counts 120 per notch: 120 gives 1.0, -240 gives -2.0, and a fine-grained
                // wheel reporting 30 gives 0.25.
                m_vm.WheelCommand.Execute(e.Delta / 120.0);
                // Marking the event handled stops it from bubbling further, so a parent scroller
                // does not also scroll; with no selected trace, the event is left to bubble.
                e.Handled = true;
            }
        }
        #endregion
        #region Data

        ModeViewModel m_vm;
        RelayCommand m_toggleCommandTextVisibility;
        /// <summary>
        /// Held in a field so the Validate and Closing lambdas can read the dialog's TextResult;
        /// each tag edit request replaces it.
        /// </summary>
        TagEditDialog m_editTagDialog;
        #endregion
    }
}
