namespace IVAApp.Controls {
   using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.Linq;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Data;

   /// <summary>
   /// Interaction logic for FeatureComboBox.xaml
   /// </summary>
   public partial class FeatureComboBox : UserControl {
      /// <summary>
      /// Identifies the <see cref="ItemsSource"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
          "ItemsSource", typeof(IEnumerable), typeof(FeatureComboBox), new PropertyMetadata(null));

      /// <summary>
      /// Identifies the <see cref="SelectedItem"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
         "SelectedItem", typeof(object), typeof(FeatureComboBox), new PropertyMetadata(null, SelectedItemPropertyChanged));

      /// <summary>
      /// Identifies the private <see cref="ActiveSubscription"/> dependency property.
      /// </summary>
      static readonly DependencyProperty ActiveSubscriptionProperty = DependencyProperty.Register(
         "ActiveSubscription", typeof(Subscription), typeof(FeatureComboBox), new PropertyMetadata(Subscription.None, ActiveSubscriptionPropertyChanged));

      bool m_editingSelectedItem;

      /// <summary>
      /// Initializes a new instance of the <see cref="FeatureComboBox"/> class.
      /// </summary>
      public FeatureComboBox() {
         Resources.Add("FeatureIcon", new FeatureIconConverter(this));
         InitializeComponent();

         ItemFeatures = new List<ItemFeaturePair>();

         // Binding the private property to the feature manager lets a subscription change reach
         // this control through its change callback.
         SetBinding(FeatureComboBox.ActiveSubscriptionProperty, new Binding("ActiveSubscription") { Source = AppResources.FeatureManager });
      }

      /// <summary>
      /// Gets or sets the items source.
      /// </summary>
      /// <value>The items source.</value>
      public IEnumerable ItemsSource {
         get { return (IEnumerable)GetValue(ItemsSourceProperty); }
         set { SetValue(ItemsSourceProperty, value); }
      }

      /// <summary>
      /// Gets or sets a pair of lists, one list of <see cref="Feature"/>s one-to-one correspond to
      /// a second list of objects. For instance, a user-interface enumeration value along with the
      /// featue required to it. The function displays a locked icon for items that correspond to
      /// features that are currently locked.
      /// </summary>
      /// <value>List of item and its corresponding feature.</value>
      public IList ItemFeatures { get; set; }

      /// <summary>
      /// Gets or sets the selected item.
      /// </summary>
      /// <value>The selected item.</value>
      public object SelectedItem {
         get { return GetValue(SelectedItemProperty); }
         set { SetValue(SelectedItemProperty, value); }
      }

      static void SelectedItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      }

      Subscription ActiveSubscription {
         get { return (Subscription)GetValue(ActiveSubscriptionProperty); }
         set { SetValue(ActiveSubscriptionProperty, value); }
      }

      static void ActiveSubscriptionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
         // Provoke an update of the icon even if the bindings did not.
         FeatureComboBox ctl = (FeatureComboBox)d;
         // Clearing then restoring the grid's DataContext makes every binding, including the icon
         // converter, evaluate again after the subscription changes.
         ctl.m_grid.DataContext = null;
         ctl.m_grid.DataContext = d;
      }

      public class FeatureIconConverter : IValueConverter {
         FeatureComboBox m_parentControl;

         public FeatureIconConverter(FeatureComboBox parentControl) {
            m_parentControl = parentControl;
         }

         public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Items are matched with Equals against ItemFeatures; items without a pair get no
            // icon.
            var idx = m_parentControl.ItemFeatures.Cast<ItemFeaturePair>().FirstOrDefault(pair => pair.Item.Equals(value));
            // Items whose feature the current subscription does not support show the lock icon.
            if (idx != null && !AppResources.FeatureManager.Supports(idx.Feature)) {
               return Application.Current.FindResource("iconSmallLock");
            }
            return null;
         }

         public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Needs the enum member name as a string; null or an unknown name throws.
            return Enum.Parse(targetType, value as string);
         }
      }
   }
}
