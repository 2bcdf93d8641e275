/*
 * Turns the edit view model's requests into windows. A close request closes this window, and the
 * traces and markers requests each open one owned, modeless dialog for the item's channel, or
 * focus it if it is already open. A tag edit request asks for the new name in a modal dialog.
 * Handlers are attached in the constructor and removed when the window closes, and the window's
 * position and open state are saved to the application state.
 */
namespace IVAApp.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using GalaSoft.MvvmLight.Messaging;

    /// <summary>
    /// Edits one report item: its comment, tags and plot.
    /// </summary>
    public partial class ReportItemEditDialog : Window
    {
        ReportItemEditViewModel m_vm;
        DialogInfoManager m_dialogInfoManager;
        TracesConfigurationDialog m_tracesDialog;
        MarkersConfigurationDialog m_markersDialog;
        /// <summary>
        /// Set only on the view model's close request, so OnClosed can tell that close from one
        /// made from the title bar.
        /// </summary>
        bool m_closeRequested;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReportItemEditDialog"/> class.
        /// </summary>
        /// <param name="vm">Data context.</param>
        public ReportItemEditDialog(ReportItemEditViewModel vm)
        {
            this.InitializeComponent();
            this.DataContext = this.m_vm = vm;

            this.m_vm.CloseRequest += this.OnCloseRequest;
            this.m_vm.TracesConfigurationRequest += this.OnTracesConfigurationRequest;
            this.m_vm.MarkersConfigurationRequest += this.OnMarkersConfigurationRequest;
            this.m_vm.TagsViewModel.EditTagRequest += this.OnEditTagRequest;
            this.Closed += this.OnClosed;

            // The saved position is applied before the manager attaches its handlers, so placing
            // the window here is not reported as a change.
            DialogInfoManager.ApplyPosition(this, AppResources.ConfigurationManager.AppState.ReportItemEditDialogInfo);
            this.m_dialogInfoManager = new DialogInfoManager(this);
            this.m_dialogInfoManager.Changed += this.OnDialogInfoChanged;
        }

        void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            AppResources.ConfigurationManager.AppState.ReportItemEditDialogInfo = e;
        }

        void OnCloseRequest(object sender, EventArgs e)
        {
            // Save or discard in the view model ends the editing.
            this.m_closeRequested = true;
            this.Close();
        }

        void OnClosed(object sender, EventArgs e)
        {
            this.m_vm.CloseRequest -= this.OnCloseRequest;
            this.m_vm.TracesConfigurationRequest -= this.OnTracesConfigurationRequest;
            this.m_vm.MarkersConfigurationRequest -= this.OnMarkersConfigurationRequest;
            this.m_vm.TagsViewModel.EditTagRequest -= this.OnEditTagRequest;

            // Closed from the title bar: the changes are dropped as Back does, which ends the
            // editing.
            if (!this.m_closeRequested)
            {
                this.m_vm.DiscardCommand.Execute(null);
            }
        }

        void OnTracesConfigurationRequest(object sender, EventArgs e)
        {
            // Without a channel there is nothing to give the dialog, so the request is ignored.
            if (this.m_vm.Channel == null)
            {
                return;
            }
            if (this.m_tracesDialog == null)
            {
                // The traces come from the report, not from the instrument.
                this.m_tracesDialog = new TracesConfigurationDialog(this.m_vm.Channel, liveSource: false);
                // As an owned window it stays above this one and closes with it.
                this.m_tracesDialog.Owner = this;
                // Clearing the field on close lets the next request open a new dialog instead of
                // focusing the closed one.
                this.m_tracesDialog.Closed += (s, ev) => this.m_tracesDialog = null;
                this.m_tracesDialog.Show();
            }
            else
            {
                this.m_tracesDialog.Focus();
            }
        }

        void OnMarkersConfigurationRequest(object sender, EventArgs e)
        {
            if (this.m_vm.Channel == null)
            {
                return;
            }
            if (this.m_markersDialog == null)
            {
                this.m_markersDialog = new MarkersConfigurationDialog(this.m_vm.Channel);
                this.m_markersDialog.Owner = this;
                this.m_markersDialog.Closed += (s, ev) => this.m_markersDialog = null;
                this.m_markersDialog.Show();
            }
            else
            {
                this.m_markersDialog.Focus();
            }
        }

        void OnEditTagRequest(object sender, NotificationMessageAction<string> e)
        {
            // The notification holds the tag's name; the new name is given to every item of the
            // report.
            var dlg = new TagEditDialog(e.Notification);
            dlg.Title = Strings.T("EditTag");
            // OK stays disabled for a blank name or the unchanged name, so renaming "A" to "A" or
            // to "  " cannot be accepted.
            dlg.Validate = () => !string.IsNullOrWhiteSpace(dlg.TextResult) && dlg.TextResult != e.Notification;
            // Hides the choice to rename the tag in reports; UpdateReports is not read here.
            dlg.UpdateReportsVisible = false;
            dlg.ShowActivated = true;
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                e.Execute(dlg.TextResult);
            }
        }

        void OnPlotMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One notch moves the selected marker one step.
            if (this.m_vm.Channel != null && this.m_vm.Channel.SelectedTrace != null)
            {
                // Delta is 120 per notch, so one notch up gives 1.0 and one notch down gives -1.0,
                // and a wheel that reports 40 gives about 0.33.
                this.m_vm.WheelCommand.Execute(e.Delta / 120.0);
                // Marking the event handled stops it from being routed further up the element
                // tree.
                e.Handled = true;
            }
        }
    }
}
