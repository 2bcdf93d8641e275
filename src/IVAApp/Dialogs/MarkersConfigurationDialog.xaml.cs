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
            this.ApplyDialogInfo(AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo);
            this.m_dialogInfoManager = new DialogInfoManager(this);
            this.m_dialogInfoManager.Changed += this.OnDialogInfoChanged;
        }

        void ApplyDialogInfo(DialogInfo info)
        {
            if (info != null)
            {
                this.Left = Math.Max(0, Math.Min(info.X, SystemParameters.VirtualScreenWidth - this.Width));
                this.Top = Math.Max(0, Math.Min(info.Y, SystemParameters.VirtualScreenHeight - 64));
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            AppResources.ConfigurationManager.AppState.MarkersConfigurationDialogInfo = e;
        }
    }
}
