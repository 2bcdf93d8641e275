namespace IVAApp.Dialogs {
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Data;
   using System.Windows.Media;
   using GalaSoft.MvvmLight.Command;

   /// <summary>
   /// Interaction logic for TracesConfigurationDialog.xaml
   /// </summary>
   public partial class TracesConfigurationDialog : Window {
      ChannelViewModel m_vm;
      DialogInfoManager m_dialogInfoManager;

      /// <summary>
      /// Initializes a new instance of the <see cref="TracesConfigurationDialog"/> class.
      /// </summary>
      /// <param name="vm">Data context.</param>
      /// <param name="liveSource">True to configure traces for a live source; otherwise traces are coming from a disk file.</param>
      public TracesConfigurationDialog(ChannelViewModel vm, bool liveSource = true) {
         // The converter must be in Resources before InitializeComponent, because the XAML refers
         // to "FeatureIcon" while it is being loaded.
         this.Resources.Add("FeatureIcon", new FeatureIconConverter(this));
         // Hooked before DataContext is set so m_vm is filled by the assignment below.
         this.DataContextChanged += this.OnDataContextChanged;
         InitializeComponent();
         this.DataContext = vm;

         if (liveSource) {
            // A live source has no per-trace visibility toggle; a file source instead hides
            // everything that edits or creates traces.
            m_isVisibleCtl.Visibility = Visibility.Collapsed;
         } else {
            m_addButton.Visibility = Visibility.Collapsed;
            m_deleteButton.Visibility = Visibility.Collapsed;
            m_measurementTypeCtl.IsEnabled = false;
            m_dtfRangeCtl.Visibility = Visibility.Collapsed;
            m_port1Ctl.Visibility = Visibility.Collapsed;
            m_powerRangeCtl.Visibility = Visibility.Collapsed;
            m_port2Ctl.Visibility = Visibility.Collapsed;
            m_groupCtl.Visibility = Visibility.Collapsed;
            m_traceMathCtl.Visibility = Visibility.Collapsed;
            m_cableTypePanel.Visibility = Visibility.Collapsed;
            m_stimulusPanel.Visibility = Visibility.Collapsed;
            m_limitsPanel.Visibility = Visibility.Collapsed;
         }

         m_editLimitsButton.Click += this.OnEditLimitsButtonClick;

         // Expander states are restored here before the IsExpanded watchers are attached, so
         // restoring them does not trigger saves.
         this.ApplyDialogInfo(AppResources.ConfigurationManager.AppState.TracesConfigurationDialogInfo);
         m_dialogInfoManager = new DialogInfoManager(this);
         m_dialogInfoManager.Changed += this.OnDialogInfoChanged;

         {
            // Expander has no IsExpanded changed event, so a descriptor watches the property and
            // each toggle fires the manager's Changed, saving which sections are open.
            var dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Expander.IsExpandedProperty, typeof(Expander));
            dpd.AddValueChanged(m_measureExpander, this.m_dialogInfoManager.FireChangedHandler);
            dpd.AddValueChanged(m_cableTypePanel, this.m_dialogInfoManager.FireChangedHandler);
            dpd.AddValueChanged(m_stimulusPanel, this.m_dialogInfoManager.FireChangedHandler);
            dpd.AddValueChanged(m_limitsPanel, this.m_dialogInfoManager.FireChangedHandler);
         }
      }

      void ApplyDialogInfo(DialogInfo info) {
         if (info != null) {
            this.Left = Math.Max(0, Math.Min(info.X, SystemParameters.VirtualScreenWidth - this.Width));
            this.Top = Math.Max(0, Math.Min(info.Y, SystemParameters.VirtualScreenHeight - 64));

            // Extras holds the names of expanded sections; any name not listed means collapsed, so
            // an empty list collapses all four.
            HashSet<string> expanded = new HashSet<string>(info.Extras);
            m_measureExpander.IsExpanded = expanded.Contains(m_measureExpander.Name);
            m_cableTypePanel.IsExpanded = expanded.Contains(m_cableTypePanel.Name);
            m_stimulusPanel.IsExpanded = expanded.Contains(m_stimulusPanel.Name);
            m_limitsPanel.IsExpanded = expanded.Contains(m_limitsPanel.Name);
         } else {
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
         }
      }

      /// <summary>
      /// Extras is rebuilt from the current expanders on every change, so the saved list always
      /// matches what is on screen.
      /// </summary>
      void OnDialogInfoChanged(object sender, DialogInfo e) {
         var expanded = new List<string>();
         if (m_measureExpander.IsExpanded) expanded.Add(m_measureExpander.Name);
         if (m_cableTypePanel.IsExpanded) expanded.Add(m_cableTypePanel.Name);
         if (m_stimulusPanel.IsExpanded) expanded.Add(m_stimulusPanel.Name);
         if (m_limitsPanel.IsExpanded) expanded.Add(m_limitsPanel.Name);
         // Names come from x:Name, so renaming an expander in XAML drops its saved state.
         e.Extras = expanded;

         AppResources.ConfigurationManager.AppState.TracesConfigurationDialogInfo = e;
      }

      void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
         m_vm = (ChannelViewModel)e.NewValue;
      }

      void OnEditLimitsButtonClick(object sender, RoutedEventArgs e) {
         if (this.Owner != null) {
            // The owner is activated before closing so focus returns to the main window rather
            // than another application.
            this.Owner.Activate();
         }
         Close();
      }

      /// <summary>
      /// Sets the port the user picked on the selected trace. The Port1/Port2 setters release the
      /// old port's reference but take none for the new one, so the new port is taken through
      /// UserState.GetPortByName as the loaders do; binding SelectedItem two-way to the model
      /// would unbalance the reference counts.
      /// </summary>
      void OnPortSelectionChanged(object sender, SelectionChangedEventArgs e) {
         var combo = (ComboBox)sender;
         // Only a choice made by the user counts; a selection the bindings make (another trace
         // selected, the list refreshed) is ignored.
         if (!combo.IsDropDownOpen && !combo.IsKeyboardFocusWithin) {
            return;
         }

         var name = combo.SelectedItem as string;
         TraceModel trace = (m_vm != null && m_vm.SelectedTrace != null) ? m_vm.SelectedTrace.Model : null;
         if (name == null || trace == null) {
            return;
         }

         bool isPort1 = combo == m_port1Ctl;
         PortModel current = isPort1 ? trace.Port1 : trace.Port2;
         if (current != null && current.Name == name) {
            return;
         }

         PortModel port = trace.Channel.Mode.UserState.GetPortByName(name, true);
         if (isPort1) {
            trace.Port1 = port;
         } else {
            trace.Port2 = port;
         }
      }

      /// <summary>
      /// UserState.PortNames is a copy without change notification, so it is read again each time
      /// a port list opens.
      /// </summary>
      void OnPortDropDownOpened(object sender, EventArgs e) {
         BindingExpression items = ((ComboBox)sender).GetBindingExpression(ItemsControl.ItemsSourceProperty);
         if (items != null) {
            items.UpdateTarget();
         }
      }

      void OnLimitSelectedChanged(object sender, EventArgs e) {
         // Assumes a selected trace; with none, SelectedTrace is null and this throws.
         RelayCommand applyCmd = m_vm.SelectedTrace.LimitsConfigurationVM.ApplyCommand;
         if (applyCmd.CanExecute(null)) {
            applyCmd.Execute(null);
         }
      }

      /// <summary>
      /// Value converter for calculating whether or not a lock icon
      /// should be applied to the selected trace features.
      /// </summary>
      public class FeatureIconConverter : IValueConverter {
         TracesConfigurationDialog m_tcd;

         /// <summary>
         /// Initializes a new instance of the <see cref="FeatureIconConverter"/> class.
         /// </summary>
         /// <param name="tcd">The tcd.</param>
         public FeatureIconConverter(TracesConfigurationDialog tcd) {
            m_tcd = tcd;
         }

         /// <summary>
         /// Converts a feature to its WPF resource icon.
         /// </summary>
         /// <param name="value">The feature.</param>
         /// <param name="targetType">Type of the target.</param>
         /// <param name="parameter">The parameter.</param>
         /// <param name="culture">The culture.</param>
         /// <returns>An <see cref="ImageSource"/> to be data-bound to a WPF icon.</returns>
         public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Any failed cast or lookup is swallowed and yields no icon, so the binding never
            // throws on a value that is not a Feature.
            try {
               var f = (Feature)value;
               if (!AppResources.FeatureManager.Supports(f)) {
                  // A locked feature also disables the trace math combo box; nothing here enables
                  // it again.
                  m_tcd.m_traceMathCmb.IsEnabled = false;
                  return Application.Current.FindResource("iconSmallLock");
               }
            } catch {
               // Eat
            }

            return null;
         }

         /// <summary>
         /// Converts a string to its corresponding enumeration value.
         /// </summary>
         /// <param name="value">The string.</param>
         /// <param name="targetType">The enumeration type.</param>
         /// <param name="parameter">The parameter.</param>
         /// <param name="culture">The culture.</param>
         /// <returns>The enumeration value corresponding to the given string.</returns>
         public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Expects the enum member name as a string; a null or unknown name makes Enum.Parse
            // throw.
            return Enum.Parse(targetType, value as string);
         }
      }
   }
}
