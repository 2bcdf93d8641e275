/*
 * Shows a window bound to a ChannelViewModel and keeps its screen position across sessions. The
 * constructor places the window from the saved TraceHoldConfigurationDialogInfo. It then attaches
 * a DialogInfoManager, and each DialogInfo that manager reports through Changed is stored back
 * into the app state.
 */
namespace IVAApp.Dialogs {
   using System;
   using System.Windows;

   /// <summary>
   /// Interaction logic for TraceHoldConfigurationDialog.xaml
   /// </summary>
   public partial class TraceHoldConfigurationDialog : Window {
      DialogInfoManager m_dialogInfoManager;

      /// <summary>
      /// Initializes a new instance of the <see cref="TraceHoldConfigurationDialog"/> class.
      /// </summary>
      /// <param name="vm">Data context.</param>
      public TraceHoldConfigurationDialog(ChannelViewModel vm) {
         InitializeComponent();
         this.DataContext = vm;

         this.ApplyDialogInfo(AppResources.ConfigurationManager.AppState.TraceHoldConfigurationDialogInfo);
         this.m_dialogInfoManager = new DialogInfoManager(this);
         this.m_dialogInfoManager.Changed += this.OnDialogInfoChanged;
      }

      void ApplyDialogInfo(DialogInfo info) {
         if (info != null) {
            // Left stays between 0 and the virtual screen width less the window width; with X
            // 3000, a 1920-wide screen and a 400-wide window it becomes 1520.
            this.Left = Math.Max(0, Math.Min(info.X, SystemParameters.VirtualScreenWidth - this.Width));
            this.Top = Math.Max(0, Math.Min(info.Y, SystemParameters.VirtualScreenHeight - 64));
         } else {
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
         }
      }

      void OnDialogInfoChanged(object sender, DialogInfo e) {
         AppResources.ConfigurationManager.AppState.TraceHoldConfigurationDialogInfo = e;
      }
   }
}
