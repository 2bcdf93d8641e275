namespace IVAApp.Dialogs
{
    using System;
    using System.Windows;

    /// <summary>
    /// The channels configuration dialog: the channel layout of a mode.
    /// </summary>
    public partial class ChannelsConfigurationDialog : Window
    {
        DialogInfoManager m_dialogInfoManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelsConfigurationDialog"/> class.
        /// </summary>
        /// <param name="vm">Data context.</param>
        public ChannelsConfigurationDialog(ModeViewModel vm)
        {
            this.InitializeComponent();
            this.Title = Strings.T("Channels");
            this.DataContext = vm;

            // Restored before the manager exists, so applying it raises no Changed event.
            DialogInfoManager.ApplyPosition(this, AppResources.ConfigurationManager.AppState.ChannelsConfigurationDialogInfo);
            this.m_dialogInfoManager = new DialogInfoManager(this);
            this.m_dialogInfoManager.Changed += this.OnDialogInfoChanged;
        }

        void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            AppResources.ConfigurationManager.AppState.ChannelsConfigurationDialogInfo = e;
        }
    }
}
