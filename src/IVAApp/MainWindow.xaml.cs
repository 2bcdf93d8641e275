namespace IVAApp
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Shell;
    using Dialogs;
    using Gardezo.IVACore;
    using WPF;

    /// <summary>
    /// The main window of the application.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Dialogs

                /// <summary>
                /// Gets or sets the Channels Configuration dialog.
                /// </summary>
                /// <value>
                /// The Channels Configuration dialog.
                /// </value>
                public Dialogs.ChannelsConfigurationDialog ChannelsDialog { get; set; }

                /// <summary>
                /// Gets or sets the Traces Configuration dialog.
                /// </summary>
                /// <value>
                /// The Traces Configuration dialog.
                /// </value>
                public TracesConfigurationDialog TracesDialog { get; set; }

                /// <summary>
                /// Gets or sets the Trace Hold Configuration dialog.
                /// </summary>
                /// <value>
                /// The Trace Hold Configuration dialog.
                /// </value>
                public TraceHoldConfigurationDialog TraceHoldDialog { get; set; }

                /// <summary>
                /// Gets or sets the Trace Save Load dialog.
                /// </summary>
                /// <value>
                /// The Trace Save Load dialog.
                /// </value>
                public TraceSaveLoadDialog TraceSaveLoadDialog { get; set; }

        /// <summary>
        /// Gets or sets the Markers Configuration dialog.
        /// </summary>
        /// <value>
        /// The Markers Configuration dialog.
        /// </value>
        public MarkersConfigurationDialog MarkersDialog { get; set; }

        #endregion

        private DialogInfoManager m_dialogInfoManager;

        /// <summary>
        /// The LastSelectedMode dependency property.
        /// </summary>
        public static readonly DependencyProperty LastSelectedModeProperty =
            DependencyProperty.Register("LastSelectedMode", typeof(ModeViewModel), typeof(MainWindow), new PropertyMetadata(
                (object)null));

        /// <summary>
        /// Gets or sets the last selected mode data context.
        /// </summary>
        /// <value>
        /// The last selected mode conext.
        /// </value>
        public ModeViewModel LastSelectedMode
        {
            get { return (ModeViewModel)GetValue(LastSelectedModeProperty); }
            set { SetValue(LastSelectedModeProperty, value); }
        }

        /// <summary>
        /// The SelectedPageContent dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedPageContentProperty =
            DependencyProperty.Register("SelectedPageContent", typeof(FrameworkElement), typeof(MainWindow), new PropertyMetadata(
                (object)null, new PropertyChangedCallback(SelectedPageContentChangedCallback)));

        /// <summary>
        /// Gets or sets the content of the selected page.
        /// </summary>
        /// <value>
        /// The content of the selected page.
        /// </value>
        public FrameworkElement SelectedPageContent
        {
            get { return (FrameworkElement)GetValue(SelectedPageContentProperty); }
            set { SetValue(SelectedPageContentProperty, value); }
        }

        /// <summary>
        /// Shows the mode taskbar progress.
        /// </summary>
        private class TriggerToTaskbarProgressStateConverter : IMultiValueConverter
        {
            /// <summary>
            /// Expects values[0] to be a Trigger and values[1] a bool, in the MultiBinding order.
            /// Any other type makes the casts throw.
            /// </summary>
            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                Trigger trigger = (Trigger)values[0];
                
                bool isContinuous = (trigger == Trigger.SelectedContinuous 
                                  || trigger == Trigger.AllContinuous);  

                bool isRunning = (bool)values[1];

                // When not running, the progress is hidden whatever the trigger mode is.
                if (!isRunning)
                {
                    return TaskbarItemProgressState.None;
                }

                // A continuous trigger has no end, so it shows an indeterminate bar. A single
                // trigger shows a normal bar filled from the trace progress.
                return isContinuous ? TaskbarItemProgressState.Indeterminate : TaskbarItemProgressState.Normal;
            }

            /// <summary>
            /// Only used in one-way bindings, so the reverse direction is never called.
            /// </summary>
            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Converts the mode/selected channel trace progress into a taskbar progress value.
        /// </summary>
        private class PercentageToFractionConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null)
                {
                    return 0.0;
                }

                // The progress is a percentage from 0 to 100, and the taskbar wants 0.0 to 1.0.
                // For example, 25 gives 0.25. The unboxing cast needs a boxed double.
                return (double)value / 100.0;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Updates the ModeViewModel.TakeScreenshotCommand etc.
        /// when the selected page content changes.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        protected static void SelectedPageContentChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Our reaction to a change in the page is to change the mode
            // that our data controls are acting on. This ensures that all command and data source
            // bindings that we want to act on ModeViewModels can use the MainWindow.LastSelectedMode.
            MainWindow mainWindow = (MainWindow)d;

            // Clear the taskbar info first. Otherwise a page without a ModeViewModel would keep
            // the buttons and progress of the previous mode, because the early return below leaves
            // it null.
            mainWindow.TaskbarItemInfo = null;

            if (e.NewValue != null)
            {  
                // SelectedPageContent already holds e.NewValue here. Pages whose DataContext is
                // not a ModeViewModel get no taskbar buttons, and LastSelectedMode keeps the
                // previous mode.
                ModeViewModel modeViewModel = mainWindow.SelectedPageContent.DataContext as ModeViewModel;

                if (modeViewModel == null)
                {
                    return;
                }

                // Set before the taskbar bindings are built, so window-level bindings that go
                // through LastSelectedMode follow the page just selected.
                mainWindow.LastSelectedMode = modeViewModel;

                TaskbarItemInfo taskbarItemInfo = new TaskbarItemInfo();

                ThumbButtonInfo triggerThumbButtonInfo = new ThumbButtonInfo();

                // The thumb button is rebuilt for each mode, so its command, label and icon follow
                // that mode's view model rather than a fixed one.
                BindingOperations.SetBinding(triggerThumbButtonInfo, ThumbButtonInfo.CommandProperty,
                    new Binding()
                    {
                        Source = modeViewModel,
                        Path = new PropertyPath("ToggleTriggerStateCommand")
                    });

                BindingOperations.SetBinding(triggerThumbButtonInfo, ThumbButtonInfo.DescriptionProperty,
                    new Binding()
                    {
                        Source = modeViewModel,
                        Path = new PropertyPath("TriggerStateLabel")
                    });

                BindingOperations.SetBinding(triggerThumbButtonInfo, ThumbButtonInfo.ImageSourceProperty,
                    new Binding()
                    {
                        Source = modeViewModel,
                        Path = new PropertyPath("TriggerStateIconResourceId"),
                        Converter = (IValueConverter)Application.Current.Resources["AssetPathConverter"]
                    });

                taskbarItemInfo.ThumbButtonInfos.Add(triggerThumbButtonInfo);

                ThumbButtonInfo recordThumbButtonInfo = new ThumbButtonInfo();

                
                BindingOperations.SetBinding(recordThumbButtonInfo, ThumbButtonInfo.CommandProperty,
                    new Binding()
                    {
                        Source = modeViewModel,
                        Path = new PropertyPath("RecordCommand")
                    });

                // NOTE: For some reason the binding seemed to mess up resizeable icons so binding directly.
                recordThumbButtonInfo.Description = Strings.T("Record");
                // The description and icon are assigned once instead of bound, so they do not
                // change with the mode's state.
                recordThumbButtonInfo.ImageSource = (ImageSource)Application.Current.FindResource("iconRecord");

                taskbarItemInfo.ThumbButtonInfos.Add(recordThumbButtonInfo);

                // Binds progress and state to trigger mode and trigger state progress.
                MultiBinding binding = new MultiBinding();

                binding.Bindings.Add(new Binding()
                {
                    Source = modeViewModel,
                    Path = new PropertyPath("TriggerMode"),
                    Mode = BindingMode.OneWay
                });

                binding.Bindings.Add(new Binding()
                {
                    Source = modeViewModel,
                    Path = new PropertyPath("TriggerStateIsRunning"),
                    Mode = BindingMode.OneWay
                });

                binding.Converter = new TriggerToTaskbarProgressStateConverter();

                // The progress state depends on both trigger mode and running state, so it needs a
                // MultiBinding. The order of the two inner bindings must match values[0] and
                // values[1] in TriggerToTaskbarProgressStateConverter.
                BindingOperations.SetBinding(taskbarItemInfo, TaskbarItemInfo.ProgressStateProperty, binding);

                // The progress path goes through SelectedChannel and SelectedTrace. While either
                // is null the value is null, and the converter turns null into 0.
                BindingOperations.SetBinding(taskbarItemInfo, TaskbarItemInfo.ProgressValueProperty,
                   new Binding()
                   {
                       Source = modeViewModel,
                       Path = new PropertyPath("SelectedChannel.SelectedTrace.Progress"),
                       Converter = new PercentageToFractionConverter()
                   });

                // Assigned only after all buttons and bindings are in place, so the taskbar never
                // shows a half-built set.
                mainWindow.TaskbarItemInfo = taskbarItemInfo;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            // The window title comes from the platform's software info rather than from XAML.
            Title = Mirotix.Platform.SoftwareInfo.GetText();

            // Binding to the content control's Content means every page change runs
            // SelectedPageContentChangedCallback.
            this.SetBinding(
                SelectedPageContentProperty,
                new Binding()
                {
                    Source = this.m_selectedPageContentControl,
                    Path = new PropertyPath("Content")
                });
           
            ((Popupper)AppResources.Popupper).Owner = this;

            // Command-line options are handled only after the first render, so any dialogs they
            // open have a visible owner.
            ContentRendered += this.OnContentRendered;

            // The handler contains no await, so it runs synchronously on the UI thread and blocks
            // on the modal dialog. The state is imported only when the user answers Yes.
            AppResources.FileReceiver.ImportState = async (fileName, callback) =>
            {
                var messageBox = new Controls.SimpleMessageBox
                {
                    Title = IVAApp.Strings.T("InstrumentStates_OpenState"),
                    MessageText = IVAApp.Strings.T("InstrumentStates_OpenStateConfirmation", fileName),
                    MessageBoxType = MessageBoxButton.YesNo,
                    YesButtonText = IVAApp.Strings.T("Yes"),
                    NoButtonText = IVAApp.Strings.T("No"),
                    Owner = this
                };

                messageBox.ShowDialog();
                var result = messageBox.MessageBoxResult;

                switch (result)
                {
                    case MessageBoxResult.Yes:
                        callback();
                        break;
                    case MessageBoxResult.No:
                        break;
                    default:
                        // Any result other than Yes or No throws instead of being treated as a
                        // refusal.
                        throw new ArgumentOutOfRangeException("Invalid MessageBoxResult: {0}", result.ToString());
                }
            };

            // Yes opens the report (callback false) and No merges it (callback true). Cancel
            // leaves the current report untouched.
            AppResources.FileReceiver.ImportReport = async (fileName, callback) =>
            {
                var messageBox = new Controls.SimpleMessageBox
                {
                    Title = IVAApp.Strings.T("Reports_OpeningReport"),
                    MessageText =
                        string.Format("{0}: {1}", IVAApp.Strings.T("File"), fileName),
                    MessageBoxType = MessageBoxButton.YesNoCancel,
                    YesButtonText = IVAApp.Strings.T("Open"),
                    NoButtonText = IVAApp.Strings.T("Merge"),
                    CancelButtonText = IVAApp.Strings.T("Cancel"),
                    Owner = this
                };

                messageBox.ShowDialog();
                var result = messageBox.MessageBoxResult;

                switch (result)
                {
                    case MessageBoxResult.Yes:
                        callback(false);
                        break;
                    case MessageBoxResult.No:
                        callback(true);
                        break;
                    case MessageBoxResult.Cancel:
                        break;
                    default:
                        // Any result other than Yes, No or Cancel throws.
                        throw new ArgumentOutOfRangeException("Invalid MessageBoxResult: {0}", result.ToString());
                }
            };

            // Position restore waits for Loaded so that it applies on top of the size set by XAML.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Handles the Loaded event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The saved position is applied before the manager below is created and subscribed, so
            // restoring it is not itself recorded as a change.
            ApplyDialogInfo(AppResources.ConfigurationManager.AppState.MainWindowInfo);

            m_dialogInfoManager = new DialogInfoManager(this);
            m_dialogInfoManager.Changed += OnDialogInfoChanged;
        }

        #region Event handlers

        /// <summary>
        /// Called when this window's contents are finally rendered. We can start
        /// working on any actions given in the command line at that point.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnContentRendered(object sender, EventArgs e)
        {
            App.Current.HandleOptions();
        }

        /// <summary>
        /// Applies the specified dialog information.
        /// </summary>
        /// <param name="info">The information.</param>
        private void ApplyDialogInfo(DialogInfo info)
        {
            if (info != null)
            {
                // Clamped so the window cannot start off-screen. The horizontal limit uses the
                // current Width, because Width is set only below. For example, with a 1920 screen,
                // Width 800 and X 1500, Left becomes 1120. Negative X becomes 0.
                Left = Math.Max(
                    0, Math.Min(info.X, SystemParameters.VirtualScreenWidth - Width));
                // Vertically, only 64 pixels have to stay on screen, which is enough to reach the
                // title bar. With a height of 1080 and Y 2000, Top becomes 1016.
                Top = Math.Max(
                    0, Math.Min(info.Y, SystemParameters.VirtualScreenHeight - 64));
                Width = info.Width;
                Height = info.Height;

                // A saved Normal state changes nothing, so the window keeps its XAML default
                // state.
                if (DialogInfo.DialogState.Maximized == info.State)
                {
                    WindowState = WindowState.Maximized;
                }
            }
        }

        /// <summary>
        /// Called when [dialog information change].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DialogInfo"/> instance containing the event data.</param>
        private void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            // The state reported in the info is overwritten from the live WindowState before
            // saving, so the maximized flag always matches the window.
            e.State = WindowState.Maximized == WindowState ? DialogInfo.DialogState.Maximized : DialogInfo.DialogState.Normal;

            AppResources.ConfigurationManager.AppState.MainWindowInfo = e;
        }

        #endregion

        /// <summary>
        /// Handles the <see cref="E:SourceInitialized" /> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Lets the app act on the window handle as soon as it exists, which is before Loaded.
            App.OnMainWindowSourceInitialized(this, EventArgs.Empty);
        }
    }
}
