namespace IVAApp.Dialogs
{
    using System;
    using System.Windows;

    /// <summary>
    /// The markers configuration dialog: the markers of a channel's selected trace.
    /// </summary>
    public partial class MarkersConfigurationDialog : Window
    {
        DialogInfoManager m_dialogInfoManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="MarkersConfigurationDialog"/> class.
        /// </summary>
        /// <param name="vm">Data context.</param>
        public MarkersConfigurationDialog(ChannelViewModel vm)
        {
            this.InitializeComponent();
            this.Title = Strings.T("Markers");
            this.DataContext = vm;

            // Restored before the manager exists, so applying it raises no Changed event.
            DialogInfoManager.ApplyPosition(this, AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo);
            this.m_dialogInfoManager = new DialogInfoManager(this);
            this.m_dialogInfoManager.Changed += this.OnDialogInfoChanged;
        }

        void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo = e;
        }
    }
}
