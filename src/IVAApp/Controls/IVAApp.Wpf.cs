namespace IVAApp.Controls {
    /// <summary>
    /// SimpleTaskDialog
    /// </summary>
    public class SimpleTaskDialog : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        
        #line 42 "..\..\..\Controls\SimpleTaskDialog.xaml"
        internal IVAApp.Controls.SimpleTaskDialog m_window;
        
        #line default
        #line hidden
        
        
        #line 47 "..\..\..\Controls\SimpleTaskDialog.xaml"
        internal System.Windows.Controls.ItemsControl m_commandButtonList;
        
        #line default
        #line hidden
        
        
        #line 56 "..\..\..\Controls\SimpleTaskDialog.xaml"
        internal System.Windows.Controls.StackPanel m_destructivePanel;
        
        #line default
        #line hidden
        
        
        #line 59 "..\..\..\Controls\SimpleTaskDialog.xaml"
        internal System.Windows.Controls.Button m_destructiveButton;
        
        #line default
        #line hidden
        
        
        #line 63 "..\..\..\Controls\SimpleTaskDialog.xaml"
        internal System.Windows.Controls.Button m_cancelButton;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        public SimpleTaskDialog(string[] commands) {
            if ((commands == null)) {
                throw new System.ArgumentNullException();
            }
            if ((commands.Length == 0)) {
                throw new System.ArgumentOutOfRangeException();
            }
            this.InitializeComponent();
            this.m_commandButtonList.ItemsSource = commands;
            this.ButtonCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand<string>(
                        delegate (string command) {
                            this.TaskDialogResult = command;
                            if ((this.Owner != null)) {
                                this.Owner.Activate();
                            }
                            this.Close();
                        });
            this.CancelCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand(
                        delegate () {
                            if ((this.Owner != null)) {
                                this.Owner.Activate();
                            }
                            this.Close();
                        });
            this.m_cancelButton.Focus();
        }
        
        public GalaSoft.MvvmLight.CommandWpf.RelayCommand<string> ButtonCommand {
            get;
            set;
        }
        
        public string CancelText {
            get {
                return ((string)(this.m_cancelButton.Content));
            }
            set {
                this.m_cancelButton.Content = value;
            }
        }
        
        public System.Windows.Input.ICommand CancelCommand {
            get {
                return this.m_cancelButton.Command;
            }
            set {
                this.m_cancelButton.Command = value;
            }
        }
        
        public string DestructiveCommand {
            get {
                return ((string)(this.m_destructiveButton.Content));
            }
            set {
                this.m_destructiveButton.Content = value;
                this.m_destructivePanel.Visibility = (string.IsNullOrEmpty(value) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
            }
        }
        
        public string TaskDialogResult {
            get;
            protected set;
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/IVAApp;component/controls/simpletaskdialog.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\Controls\SimpleTaskDialog.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.m_window = ((IVAApp.Controls.SimpleTaskDialog)(target));
            return;
            case 2:
            this.m_commandButtonList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 3:
            this.m_destructivePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 4:
            this.m_destructiveButton = ((System.Windows.Controls.Button)(target));
            return;
            case 5:
            this.m_cancelButton = ((System.Windows.Controls.Button)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
namespace IVAApp.Controls {
    using System;
    using System.ComponentModel;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows;
    
    /// <summary>
    /// Implementation of a ToggleSwitch control
    /// </summary>
    public class ToggleSwitch : Control {
        
        /// <summary>
        /// Occurs when user toggles switch to checked state
        /// </summary>
        [Category("Behavior")]
        public event EventHandler Checked;
        
        /// <summary>
        /// Occured when user toggles switch to unchecked state
        /// </summary>
        [Category("Behavior")]
        public event EventHandler Unchecked;
        
        /// <summary>
        /// DependencyProperty for retrieving and setting IsChecked property
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty;
        
        /// <summary>
        /// DependencyProperty for retrieving and setting the background brush of the checked state
        /// </summary>
        public static readonly DependencyProperty CheckedBackgroundProperty;
        
        /// <summary>
        /// Static constructor
        /// </summary>
        static ToggleSwitch() {
            IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(ToggleSwitch), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnIsCheckedPropertyChanged)));
            CheckedBackgroundProperty = DependencyProperty.Register("CheckedBackground", typeof(Brush), typeof(ToggleSwitch), new PropertyMetadata(Brushes.Blue));
            // Overriding DefaultStyleKey property for ToggleSwitch
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
        }
        
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonUp(e);
            // Retrieving current value of IsChecked and negating it.
            IsChecked = (IsChecked == false);
        }
        
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            this.SizeChanged += new System.Windows.SizeChangedEventHandler(OnSizeChanged);
        }
        
        private void OnSizeChanged(object sender, SizeChangedEventArgs e) {
            Border handleBar = (GetTemplateChild("PART_HandleBar") as Border);
            if ((handleBar != null)) {
                if (IsChecked) {
                    handleBar.RenderTransform = new TranslateTransform((this.ActualWidth - handleBar.ActualWidth), 0);
                }
                else {
                    handleBar.RenderTransform = new TranslateTransform(0, 0);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets IsChecked property
        /// </summary>
        public bool IsChecked {
            get {
                return ((bool)(this.GetValue(IsCheckedProperty)));
            }
            set {
                this.SetValue(IsCheckedProperty, value);
            }
        }
        
        /// <summary>
        /// Handles changes to the IsChecked property.
        /// </summary>
        private static void OnIsCheckedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args) {
            ToggleSwitch ts = ((ToggleSwitch)(d));
            // Raising Checked event, if NewValue is true, else raising Unchecked event
            EventHandler eh = (((bool)(args.NewValue)) ? ts.Checked : ts.Unchecked);
            if ((eh != null)) {
                eh(ts, EventArgs.Empty);
            }
            Border handleBar = (ts.GetTemplateChild("PART_HandleBar") as Border);
            if ((handleBar != null)) {
                Storyboard sb = new Storyboard();
                if (((bool)(args.NewValue))) {
                    DoubleAnimation da = new DoubleAnimation();
                    da.From = 0;
                    da.To = (ts.ActualWidth - handleBar.ActualWidth);
                    da.Duration = new Duration(System.TimeSpan.FromMilliseconds(60));
                    Storyboard.SetTarget(da, handleBar);
                    Storyboard.SetTargetProperty(da, new PropertyPath("RenderTransform.(TranslateTransform.X)"));
                    sb.Children.Add(da);
                    sb.Begin();
                }
                else {
                    DoubleAnimation da = new DoubleAnimation();
                    da.From = (ts.ActualWidth - handleBar.ActualWidth);
                    da.To = 0;
                    da.Duration = new Duration(System.TimeSpan.FromMilliseconds(60));
                    Storyboard.SetTarget(da, handleBar);
                    Storyboard.SetTargetProperty(da, new PropertyPath("RenderTransform.(TranslateTransform.X)"));
                    sb.Children.Add(da);
                    sb.Begin();
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the background brush of the checked state
        /// </summary>
        public Brush CheckedBackground {
            get {
                return ((Brush)(this.GetValue(CheckedBackgroundProperty)));
            }
            set {
                this.SetValue(CheckedBackgroundProperty, value);
            }
        }
    }
}
namespace IVAApp.Behaviours {
    using System.Windows;
    using System;
    using System.IO;
    
    
    public static class ControlThemeBehaviour {
        
        public static readonly DependencyProperty IsLightProperty;
        
        static ControlThemeBehaviour() {
            IsLightProperty = DependencyProperty.RegisterAttached("IsLight", typeof(bool), typeof(ControlThemeBehaviour), new UIPropertyMetadata(false, OnIsLightChanged));
            LightTheme = new ResourceDictionary();
            LightTheme.Source = new Uri("/Themes/Light.xaml", UriKind.Relative);
            DarkTheme = new ResourceDictionary();
            DarkTheme.Source = new Uri("/Themes/Dark.xaml", UriKind.Relative);
        }
        
        private static ResourceDictionary LightTheme {
            get;
            set;
        }
        
        private static ResourceDictionary DarkTheme {
            get;
            set;
        }
        
        public static bool GetIsLight(DependencyObject obj) {
            return ((bool)(obj.GetValue(IsLightProperty)));
        }
        
        public static void SetIsLight(DependencyObject obj, bool value) {
            obj.SetValue(IsLightProperty, value);
        }
        
        private static void OnIsLightChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e) {
            FrameworkElement target = ((FrameworkElement)(depObj));
            bool newTheme = ((bool)(e.NewValue));
            bool oldTheme = ((bool)(e.OldValue));
            if ((target.Resources == null)) {
                target.Resources = new ResourceDictionary();
            }
            target.Resources.MergedDictionaries.Remove((oldTheme ? LightTheme : DarkTheme));
            target.Resources.MergedDictionaries.Add((newTheme ? LightTheme : DarkTheme));
        }
    }
}
namespace IVAApp.Validators {
    using System.Windows.Controls;
    
    
    /// <summary>
    /// Base validator interface extension for WPF
    /// </summary>
    /// <remarks>
    /// Currently adds no extensions, but simply provides an alternate namespace in which to
    /// define extensions specific to WPF.
    /// </remarks>
    public interface IValidator {
        
        ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo);
    }
}
