using System;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Mirotix.Platform;
using Mirotix.Platform.Units;
using Mirotix.Platform.Plots;

namespace IVAApp
{
    [Mirotix.Platform.Preserve(AllMembers=true)]
    public class LimitsViewModel :
        ViewModelBase
    {
        #region Constructors
        public LimitsViewModel()
        {
            // Both commands are created before any state is loaded because the SelectedLimit
            // setter calls RemoveCommand.RaiseCanExecuteChanged, and RemoveCommand must not be
            // null by then.
            AddCommand = new RelayCommand(
                () => {
                    Limit limit = new Limit(ConfigurationManager.NewId())
                    {
                        Type = LimitType.Maximum,
                        Label = Strings.T("Limits_NewLimit"),
                        X1 = AppState.FrequencyUnit.Convert(ChannelRange.MIN_FREQ_kHz, Unit.kHz),
                        X2 = AppState.FrequencyUnit.Convert(ChannelRange.MAX_FREQ_kHz, Unit.kHz),
                        Y1 = -20.0,
                        Y2 = -10.0,
                        MeasurementType = MeasurementType.ReturnLoss,
                        XUnit = AppState.FrequencyUnit,
                        YUnit = Unit.dB,
                        Ripple = 10.0
                    };

                    m_userState.AddLimit(limit);

                    // The new limit is taken as the last entry. This holds only if LimitAdded
                    // fires during AddLimit and OnLimitAdded appends it to Limits.
                    SelectedLimit = Limits.Last();

                    // Dummy assignment so that the LineSeries with the LimitModel values
                    // are forced to update.
                    SelectedLimit.Y1 = SelectedLimit.Y1;
                },
                () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible);

            RemoveCommand = new RelayCommand(
                () => {
                    // The position is read before removal, since removing from the user state
                    // raises LimitRemoved, which shrinks Limits.
                    int index = Limits.IndexOf(SelectedLimit);

                    m_userState.RemoveLimit(SelectedLimit.Model);

                    if (Limits.Count > 0) {
                        // This keeps the selection at the same position, or moves it to the new
                        // last item when the last one was removed. For example, with three limits
                        // and index 2 removed, Count becomes 2 and Min(1, 2) selects index 1.
                        SelectedLimit = Limits[Math.Min(Limits.Count - 1, index)];
                    } else {
                        SelectedLimit = null;
                    }
                },
                () => (AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible) && SelectedLimit != null);

            // AppState is assigned before UserState because building the limit view models in the
            // UserState setter reads the distance, time and frequency units from AppState.
            AppState = AppResources.ConfigurationManager.AppState;
            AppState.PropertyChanged += OnAppStatePropertyChanged;

            UserState = AppResources.ConfigurationManager.UserState;
            AppResources.ConfigurationManager.UserStateChanged += (s, e) => {
                UserState = AppResources.ConfigurationManager.UserState;
            };

            // Selects the first limit when the profile has any; if it has none, the selection
            // stays null and RemoveCommand stays disabled.
            if (Limits.Count > 0) {
                SelectedLimit = Limits[0];
            }
        }
        #endregion

        #region Properties
        private AppStateModel AppState { get; set; }
        /// <summary>
        /// Backing member for <see cref="UserState"/> property.
        /// </summary>
        private UserStateModel m_userState;
        /// <summary>
        /// Current <see cref="UserStateModel"/> instance.
        /// </summary>
        private UserStateModel UserState
        {
            get { return m_userState; }
            set
            {
                // Handlers are detached from the previous profile so that its add and remove
                // events no longer change this list.
                if (m_userState != null)
                {
                    m_userState.LimitAdded -= OnLimitAdded;
                    m_userState.LimitRemoved -= OnLimitRemoved;
                }

                m_userState = value;

                if (m_userState != null) {
                    // The collection is replaced as a whole, not cleared, so views bound to Limits
                    // are notified through the property change.
                    Limits = new ObservableCollection<LimitViewModel>(m_userState.Limits.Select(limit => InitLimitViewModel(limit)));

                    // Set selected Limit to first Limit if there are any
                    SelectedLimit = Limits.FirstOrDefault();

                    // Handlers are attached only after the list has been rebuilt from the new
                    // profile's limits.
                    m_userState.LimitAdded += OnLimitAdded;
                    m_userState.LimitRemoved += OnLimitRemoved;
                }
            }
        }

        /// <summary>
        /// Backing member for <see cref="Limits"/> property.
        /// </summary>
        private ObservableCollection<LimitViewModel> m_limits;
        /// <summary>
        /// Collection of limit view models.
        /// </summary>
        public ObservableCollection<LimitViewModel> Limits
        {
            get { return m_limits; }
            private set { Set(() => Limits, ref m_limits, value); }
        }

        /// <summary>
        /// Backing member for <see cref="SelectedLimit"/> property.
        /// </summary>
        private LimitViewModel m_selectedLimit;
        /// <summary>
        /// Selected limit view model.
        /// </summary>
        public LimitViewModel SelectedLimit
        {
            get { return m_selectedLimit; }
            set
            {
                // Set returns true only when the value actually changed, so the command's enabled
                // state is re-evaluated only on a real selection change.
                if (Set(() => SelectedLimit, ref m_selectedLimit, value))
                {
                    RemoveCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Backing member for <see cref="AddCommand"/> property.
        /// </summary>
        private RelayCommand m_addCommand;
        /// <summary>
        /// Command for adding a limit.
        /// </summary>
        public RelayCommand AddCommand
        {
            get { return m_addCommand; }
            private set { Set(() => AddCommand, ref m_addCommand, value); }
        }

        /// <summary>
        /// Backing member for <see cref="RemoveCommand"/> property.
        /// </summary>
        private RelayCommand m_removeCommand;
        /// <summary>
        /// Command for deleting an individual limit.
        /// </summary>
        public RelayCommand RemoveCommand
        {
            get { return m_removeCommand; }
            set { Set(() => RemoveCommand, ref m_removeCommand, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Initializes new LimitViewModel instance from Limit model instance.
        /// </summary>
        /// <param name="limit">Model from which to generate LimitViewModel instance.</param>
        /// <returns>LimitViewModel instance generated from Limit model instance.</returns>
        private LimitViewModel InitLimitViewModel(Limit limit)
        {
            Unit unit;
            // DTF and DTP limits use distance on the X axis, PIM limits use time, and all other
            // types use frequency.
            switch (limit.MeasurementType)
            {
                case MeasurementType.DTF:
                case MeasurementType.DTP:
                    unit = AppState.DistanceUnit;
                    break;

                case MeasurementType.PIM:
                    unit = AppState.TimeUnit;
                    break;

                default:
                    unit = AppState.FrequencyUnit;
                    break;
            }

            return new LimitViewModel(limit) { XUnit = unit };
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Event handler for a LimitModel being added to the user state.
        /// </summary>
        /// <param name="sender">Source of the event, in this case the user state.</param>
        /// <param name="e">EventArgs preset to Limit model instance added to user state.</param>
        private void OnLimitAdded(object sender, EventArgs<Limit> e)
        {
            Limits.Add(InitLimitViewModel(e.Value));
        }

        /// <summary>
        /// Event handler for a LimitModel being removed from the user state.
        /// </summary>
        /// <param name="sender">Source of the event, in this case the user state.</param>
        /// <param name="e">EventArgs preset to Limit model instance removed from user state.</param>
        private void OnLimitRemoved(object sender, EventArgs<Limit> e)
        {
            // First throws if no view model wraps the removed model, so each model in the user
            // state must have a matching entry here.
            LimitViewModel limitViewModel = Limits.Where(lvm => e.Value.Equals(lvm.Model)).First();

            Limits.Remove(limitViewModel);
        }

        /// <summary>
        /// Event handler for a change in an application state setting.
        /// </summary>
        /// <param name="sender">Source of the event, in this case the application state</param>
        /// <param name="e">Event Arguments that specify the property that changed.</param>
        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty or null property name means all properties changed, so the units are
            // reapplied in that case too.
            if (String.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "DistanceUnit" || e.PropertyName == "FrequencyUnit") {
                foreach (LimitViewModel limitViewModel in Limits) {
                    limitViewModel.XUnit = (limitViewModel.MeasurementType == MeasurementType.DTF || limitViewModel.MeasurementType == MeasurementType.DTP) ? AppState.DistanceUnit
                        : limitViewModel.MeasurementType == MeasurementType.PIM ? AppState.TimeUnit : AppState.FrequencyUnit;
                }
            }
        }
        #endregion
    }
}
