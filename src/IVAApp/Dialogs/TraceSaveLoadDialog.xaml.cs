/*
 * Shows the trace save/load window bound to a TraceViewModel. It restores the window's position
 * from TraceSaveLoadDialogInfo in the app state when one was saved, and centres it on its owner
 * otherwise. Each DialogInfo the DialogInfoManager reports through Changed replaces that saved
 * entry.
 */
namespace IVAApp.Dialogs {
   using System;
   using System.Windows;

   /// <summary>
   /// The trace save/load dialog.
   /// </summary>
   public partial class TraceSaveLoadDialog : Window {
      DialogInfoManager m_dialogInfoManager;

      /// <summary>
      /// Initializes a new instance of the <see cref="TraceSaveLoadDialog"/> class.
      /// </summary>
      /// <param name="vm">Data context.</param>
      public TraceSaveLoadDialog(TraceViewModel vm) {
         InitializeComponent();
         this.DataContext = vm;

         this.ApplyDialogInfo(AppResources.ConfigurationManager.AppState.TraceSaveLoadDialogInfo);
         this.m_dialogInfoManager = new DialogInfoManager(this);
         this.m_dialogInfoManager.Changed += this.OnDialogInfoChanged;
      }

      void ApplyDialogInfo(DialogInfo info) {
         if (info != null) {
            this.Left = Math.Max(0, Math.Min(info.X, SystemParameters.VirtualScreenWidth - this.Width));
            // Top is kept between 0 and the virtual screen height less 64, so the top edge sits at
            // least 64 pixels above the bottom of the screen.
            this.Top = Math.Max(0, Math.Min(info.Y, SystemParameters.VirtualScreenHeight - 64));
         } else {
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
         }
      }

      void OnDialogInfoChanged(object sender, DialogInfo e) {
         AppResources.ConfigurationManager.AppState.TraceSaveLoadDialogInfo = e;
      }
   }
}
