/*
 * Keeps the navigation list the UI binds to: eight fixed page shortcuts, with one shortcut per
 * mode of the current user state inserted in front of them, plus the selected page and whether the
 * navigation pane is shown. Mode shortcuts follow the user state's ModeAdded and ModeRemoved
 * events, and a new user state swaps out the mode shortcuts and reselects a mode. Changing the
 * selection runs steps in order: hide an unpinned pane, cancel calibration or stop the stimulus on
 * the page being left, turn the add-mode shortcut into a new mode, update the selected mode, and
 * stop device discovery. A selection can also arrive as a PageShortcut message, and notification
 * alerts are shown as popups.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IVAApp.Notifications;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Mirotix.Platform;

namespace IVAApp
{
    /// <summary>
    /// View model for the main navigation, including the page shortcuts, mode pages
    /// and the navigation visibility commands.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class NavigationViewModel
        : ViewModelBase
    {
        private ConfigurationManager m_configurationManager;
        private UserStateModel m_state;
        /// <summary>
        /// Count of the fixed shortcuts built in the constructor; mode shortcuts are inserted at
        /// Count minus this value, which keeps the fixed ones as the last items of the list.
        /// </summary>
        private int m_pageCount;
        private PageShortcut m_selectedPage;
        /// <summary>
        /// While true, SetSelectedPage ignores every request; it is held only while a new mode is
        /// being built for the add-mode shortcut, so that selections raised during that work are
        /// dropped.
        /// </summary>
        private bool m_freezeSelectedPage;
        /// <summary>
        /// Starts true but is overwritten from the pinned setting at the end of the constructor.
        /// </summary>
        private bool m_navVisible = true;

        public NavigationViewModel(NotificationManager notificationManager, ConfigurationManager configurationManager)
        {
            m_configurationManager = configurationManager;

            // Any component can select a page by sending a PageShortcut through the default
            // messenger; a null message throws inside this handler.
            Messenger.Default.Register<PageShortcut>(this, (PageShortcut page) =>
            {
                if (page == null)
                {
                    throw new ArgumentNullException();
                }

                SelectedPage = page;
            });

            ShowNavigationCommand = new RelayCommand(() =>
            {
                NavVisible = true;
            });

            HideNavigationCommand = new RelayCommand(() =>
            {
                NavVisible = false;
            });

            // The fixed shortcuts in display order; mode shortcuts are inserted before them, so
            // these remain the tail of the list.
            PageShortcuts = new ObservableCollection<PageShortcut>()
            {
                new PageShortcut(PageType.AddMode, "iconAddMode", Strings.T("AddMode")),
                new PageShortcut(PageType.Stimulus, "iconStimulus", Strings.T("Stimulus")),
                new PageShortcut(PageType.Devices, "iconBluetoothGray", Strings.T("Devices")),
                new PageShortcut(PageType.Calibration, "iconCalipers", Strings.T("Calibrate")),
                new PageShortcut(PageType.Limits, "iconLimit", Strings.T("Limits")),
                new PageShortcut(PageType.Report, "iconReport", Strings.T("Reports")),
                new PageShortcut(PageType.Settings, "iconGear", Strings.T("Settings")),
                new PageShortcut(PageType.Notifications, "iconWarning", Strings.T("Notifications")),
            };

            // Must be captured before State is first assigned, because AddMode computes its index
            // from it; with the eight shortcuts above it is 8, so the first mode lands at index 0.
            m_pageCount = PageShortcuts.Count;

            // Devices is the start page; with m_selectedPage still null no leave-page step runs
            // and no await is reached, so m_selectedPage is set before any later State change
            // reads its PageType.
            SelectedPage = PageShortcuts.First((PageShortcut item) => item.PageType == PageType.Devices);

            // Each user state swap goes through the State setter, which rebuilds the mode
            // shortcuts.
            m_configurationManager.UserStateChanged += (object s, EventArgs e) =>
            {
                State = m_configurationManager.UserState;
            };

            // On this first assignment m_state is null, so only the adding half of the setter
            // runs.
            State = m_configurationManager.UserState;

            notificationManager.NotificationAlert += this.OnNotificationAlert;

            // Check nav pinned settings
            m_configurationManager.AppState.PropertyChanged += (object s, System.ComponentModel.PropertyChangedEventArgs e) =>
            {
                // A null property name means every property changed, so it is treated like
                // IsNavPinned; pinning shows the pane and unpinning hides it, and NavPinned is
                // raised by hand because it has no backing field.
                if (e.PropertyName == null || e.PropertyName == "IsNavPinned")
                {
                    NavVisible = m_configurationManager.AppState.IsNavPinned;
                    this.RaisePropertyChanged(() => this.NavPinned);
                }
            };
            NavVisible = m_configurationManager.AppState.IsNavPinned;
        }

        public RelayCommand ShowNavigationCommand { get; private set; }
        public RelayCommand HideNavigationCommand { get; private set; }

        private UserStateModel State
        {
            get { return m_state; } 
            set
            {
                // Remembered only when a mode page is selected, so a new user state reselects a
                // mode only when the user was on one; otherwise the selection is left as it was.
                string oldModeName = null;

                if (m_state != null)
                {
                    if (m_selectedPage.PageType == PageType.Mode)
                    {
                        oldModeName = m_selectedPage.Name;
                    }

                    // The old state is detached before its mode shortcuts are removed so its
                    // events no longer reach this object.
                    m_state.ModeAdded -= this.OnModeAdded;
                    m_state.ModeRemoved -= this.OnModeRemoved;

                    // Remove all mode nav items
                    foreach (ModeModel mode in m_state.Modes)
                    {
                        // selectPage is false so removing each old mode does not move the
                        // selection one step at a time; reselection happens once, below.
                        RemoveMode(mode, false);
                    }
                }

                m_state = value;
                m_state.ModeAdded += this.OnModeAdded;
                m_state.ModeRemoved += this.OnModeRemoved;

                // Add all mode nav items
                foreach (ModeModel mode in m_configurationManager.UserState.Modes)
                {
                    // Adds nav item but does not select it, so we will select one of the appropriate pages
                    AddMode(mode);
                }

                // Re-select most recently selected mode if still exists
                if (oldModeName != null)
                {

                    // Fallback chain: the mode with the same name, else the first mode, else
                    // Devices. Example: the old mode was "A" and the new state has "B" and "C"; no
                    // name matches, so the shortcut for "B" at index 0 is selected; with no modes
                    // at all, Devices is selected.
                    PageShortcut modePage = PageShortcuts.FirstOrDefault((PageShortcut item) => item.PageType == PageType.Mode && item.Name == oldModeName);
                    // If not found, select the first mode if present
                    if (modePage == null)
                    {
                        modePage = PageShortcuts.FirstOrDefault((PageShortcut item) => item.PageType == PageType.Mode);
                    }
                    // If still not found, select Devices
                    if (modePage == null)
                    {
                        modePage = PageShortcuts.First((PageShortcut item) => item.PageType == PageType.Devices);
                    }

                    SelectedPage = modePage;
                }
            } 
        }

        private void OnModeAdded(object sender, EventArgs<ModeModel> e)
        {
            AddMode(e.Value);
        }

        private void AddMode(ModeModel mode)
        {
            // Count minus m_pageCount is the number of mode shortcuts already present, so each new
            // mode goes after the existing ones and just before the add-mode shortcut. Example:
            // two modes give Count 10, so the index is 2.
            PageShortcuts.Insert(PageShortcuts.Count - m_pageCount, new ModePageShortcut(mode));
        }

        private void OnModeRemoved(object sender, EventArgs<ModeModel> e)
        {
            RemoveMode(e.Value, true);
        }

        private void RemoveMode(ModeModel mode, bool selectPage)
        {
            // Fixed shortcuts have a null Mode, so only a mode shortcut can match; First throws if
            // no shortcut exists for the mode.
            PageShortcut removedItem = PageShortcuts.First((PageShortcut item) => item.Mode == mode);
            PageShortcuts.Remove(removedItem);

            // Only when asked to and the removed shortcut was selected: the first item is chosen
            // if it is still a mode shortcut, meaning some mode remains, else Devices.
            if (selectPage && removedItem == SelectedPage)
            {
                SelectedPage = PageShortcuts[0].PageType == PageType.Mode ? PageShortcuts[0] : PageShortcuts.First((PageShortcut item) => item.PageType == PageType.Devices);
            }
        }

        private void OnNotificationAlert(object sender, EventArgs<Notification> e)
        {
            Notification notification = e.Value;
            // With parameters the title is treated as a key, translated and then formatted;
            // without them the title text is used unchanged. The message is built the same way.
            string title = notification.TitleParameters == null ? notification.Title : string.Format(Strings.T(notification.Title), notification.TitleParameters);
            string message = notification.SummaryParameters == null ? notification.Summary : string.Format(Strings.T(notification.Summary), notification.SummaryParameters);

            AppResources.Popupper.Alert(title, message, "Ok"); 
        }

        // Binds to navigation control button+list -> keep variable name "PageShortcuts"
        public ObservableCollection<PageShortcut> PageShortcuts { get; private set; }

        /// <summary>
        /// Binds to shortcuts list selection
        /// </summary>
        public PageShortcut SelectedPage
        {
            get
            {
                return m_selectedPage;
            }
            set
            {
                // The returned Task is discarded, so the setter returns at the first await; a
                // selection that waits on calibration finishes or is reverted later.
                SetSelectedPage(value);
            }
        }

        private async Task SetSelectedPage(PageShortcut value)
        {
            // Null values and requests made while frozen are ignored completely, including the
            // pane hiding below.
            if (value != null && !m_freezeSelectedPage)
            {
                // An unpinned pane hides on every selection, even when the same page is chosen
                // again.
                if (!NavPinned)
                {
                    NavVisible = false;
                }

                if (m_selectedPage != value)
                {
                    if (m_selectedPage != null && m_selectedPage.PageType == PageType.Calibration)
                    {
                        // Leaving calibration asks its view model to cancel; if that returns false
                        // the selection is kept and SelectedPage is raised so the bound list
                        // returns to the current page.
                        if (!await AppResources.CalibrationViewModel.Cancel())
                        {
                            this.RaisePropertyChanged(() => this.SelectedPage);
                            return;
                        }
                    }
                    else if (m_selectedPage != null && m_selectedPage.PageType == PageType.Stimulus)
                    {
                        // Leaving the stimulus page stops the stimulus
                        m_configurationManager.UserState.Stimulus.Stop();
                    }

                    // The add-mode shortcut is never itself selected: a mode is created with a
                    // channel and a return-loss trace, then the setter is called again with the
                    // shortcut whose Mode is the new mode, and First throws if none was inserted.
                    if (value.PageType == PageType.AddMode)
                    {
                        Xamarin.Insights.Track("CustomModeAdded");

                        m_freezeSelectedPage = true;

                        ModeModel mode = ConfigurationManager.CreateMode(AppResources.ConfigurationManager.AppState, State, Strings.T("NewMode"));
                        ConfigurationManager.CreateReturnLossTrace(ConfigurationManager.CreateChannel(mode));

                        m_freezeSelectedPage = false;

                        SelectedPage = PageShortcuts.First((PageShortcut item) => item.Mode == mode);

                        return;
                    }
                    else if (value.PageType == PageType.Mode)
                    {
                        // Only mode, stimulus and calibration pages change the selected mode;
                        // other pages leave it as it is.
                        m_configurationManager.UserState.SelectedMode = value.Mode;
                    }
                    else if (value.PageType == PageType.Stimulus)
                    {
                        m_configurationManager.UserState.SelectedMode = null;
                    }
                    else if (value.PageType == PageType.Calibration)
                    {
                        m_configurationManager.UserState.SelectedMode = null;
                    }

                    // Discovery is stopped when moving to any page except Devices.
                    if (value.PageType != PageType.Devices)
                    {
                        AppResources.DeviceManager.StopDiscovery();
                    }

                    // Assigned only after every step above has succeeded, so a refused calibration
                    // cancel leaves the previous page selected.
                    m_selectedPage = value;

                    this.RaisePropertyChanged(() => this.SelectedPage);
                }
            }
        }

        public bool NavVisible
        {
            get { return m_navVisible; } 
            // Set raises PropertyChanged only when the value actually changes.
            set { Set(() => this.NavVisible, ref m_navVisible, value); }
        }

        public bool NavPinned
        {
            // Read straight from the app state; changes are announced by the handler registered in
            // the constructor.
            get { return m_configurationManager.AppState.IsNavPinned; }
        }

        public enum PageType
        {
            Settings,
            Devices,
            Limits,
            Mode,
            Notifications,
            Report,
            AddMode,
            Stimulus,
            Calibration,
        }

        [Preserve(AllMembers = true)]
        public class PageShortcut
            : ObservableObject
        {
            private RelayCommand m_removeModeCommand;

            public PageShortcut(PageType pageType, string iconResourceId, string name)
            {
                PageType = pageType;
                IconResourceId = iconResourceId;
                Name = name;
            }

            public PageType PageType { get; protected set; }
            public string IconResourceId { get; protected set; }
            public virtual string Name { get; protected set; }
            public ModeModel Mode { get; protected set; }

            public RelayCommand RemoveModeCommand
            {
                get
                {
                    // Created on first read and reused; CanExecute is true only for shortcuts with
                    // a Mode, so fixed shortcuts cannot run it.
                    return m_removeModeCommand ?? (m_removeModeCommand = new RelayCommand(
                        async () =>
                        {
                            // The message is translated with the mode's current name as its
                            // argument, and the mode is removed from its own user state only when
                            // the prompt returns true.
                            if (await AppResources.Popupper.Prompt("RemoveMode_Title", Strings.T("RemoveMode_Message", new object[] { Mode.Name }), "Yes", "No"))
                            {
                                Mode.UserState.RemoveMode(Mode);
                            }
                        },
                        () =>
                        {
                            return Mode != null;
                        }));
                }
            }
        }

        [Preserve(AllMembers = true)]
        public class ModePageShortcut
            : PageShortcut
        {
            public ModePageShortcut(ModeModel mode)
                : base(PageType.Mode, "iconScope", "")
            {
                Mode = mode;
                // Forwards the mode's Name changes so bound shortcut labels update when a mode is
                // renamed.
                mode.PropertyChanged += (object s, System.ComponentModel.PropertyChangedEventArgs e) =>
                {
                    if (e.PropertyName == "Name")
                    {
                        this.RaisePropertyChanged(() => this.Name);
                    }
                };
            }

            public override string Name
            { 
                get
                {
                    return Mode.Name;
                }
            }
        }
    }
}
