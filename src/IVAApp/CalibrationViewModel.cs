/*
 * Mirrors the current user state's calibration list into a bindable collection and routes the
 * selected calibration to one of two sub view models by its runtime type. Whenever the
 * configuration manager reports a user state change, Model is replaced; its setter moves the
 * collection-changed subscription to the new list and rebuilds the mirror. Changing the selection
 * first awaits Cancel, which asks the user before cancelling when the active sub view model's
 * cancel command can run, and keeps the old selection if they decline. IdentifyCommand keeps at
 * most one calibration identifying by calling Identify(0) on the previous one before starting the
 * new one.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Collections.ObjectModel;
using System;
using System.Collections.Specialized;
using Mirotix.Platform;
using System.Threading.Tasks;

namespace IVAApp
{
    [Preserve(AllMembers = true)]
    public class CalibrationViewModel : ViewModelBase
    {
        /// <summary>
        /// Calibration last passed to IdentifyCommand, remembered so the next identify request can
        /// stop it first.
        /// </summary>
        CalibrationModel.Cal m_cal;

        #region MVVM
        public CalibrationViewModel(ConfigurationManager configurationManager)
        {
            Cals = new ObservableCollection<CalibrationModel.Cal>();

            // Each user state switch reassigns Model, which unhooks the old calibration list and
            // resets SelectedCal.
            configurationManager.UserStateChanged += (s, e) => Model = configurationManager.UserState.Calibration;
            // The first assignment goes through the setter, which fills Cals from the model's
            // list.
            Model = configurationManager.UserState.Calibration;

            OSLCalibrationViewModel = new OSLCalibrationViewModel();
            TransometerCalibrationViewModel = new TransometerCalibrationViewModel();

            // Enabled only when the selected calibration's matching sub view model can cancel; its
            // CanExecuteChanged is forwarded below so the button state follows that sub view
            // model.
            CancelCommand = new RelayCommand(() => Cancel(), () => (IsOSLCal && OSLCalibrationViewModel.CancelCommand.CanExecute(null)) || (IsTransometerCal && TransometerCalibrationViewModel.CancelCommand.CanExecute(null)));

            IdentifyCommand = new RelayCommand<CalibrationModel.Cal>((cal) =>
            {
                if (m_cal != null)
                    m_cal.Identify(0);

                m_cal = cal;
                m_cal.Identify(10000);
            });

            // Forwarded through the main-thread dispatcher so bound controls re-query
            // CancelCommand on that thread.
            OSLCalibrationViewModel.CancelCommand.CanExecuteChanged += (s, e) => AppResources.MainThreadDispatcher.Invoke(() => CancelCommand.RaiseCanExecuteChanged());
            TransometerCalibrationViewModel.CancelCommand.CanExecuteChanged += (s, e) => AppResources.MainThreadDispatcher.Invoke(() => CancelCommand.RaiseCanExecuteChanged());
        }
        #endregion

        public CalibrationModel Model
        {
            get
            {
                return m_model;
            }
            private set
            {
                // Reference comparison; assigning the same model again does nothing, so the
                // handler is never subscribed twice.
                if (m_model != value)
                {
                    // Unhooking the old list stops its later changes from being copied into Cals
                    // after the switch.
                    if (m_model != null)
                        m_model.Cals.CollectionChanged -= OnCalsCollectionChanged;

                    m_model = value;

                    if (m_model != null)
                        m_model.Cals.CollectionChanged += OnCalsCollectionChanged;

                    // A synthetic Reset makes the handler clear Cals and re-add every item of the
                    // new model, or leave Cals empty when the model is null.
                    OnCalsCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

                    // Goes through SetSelectedCal, so a cancellable calibration on the old model
                    // triggers the cancel prompt before the selection clears.
                    SelectedCal = null;
                    RaisePropertyChanged(() => Model);
                }
            }
        }
        CalibrationModel m_model;

        public ObservableCollection<CalibrationModel.Cal> Cals { get; private set; }
        public OSLCalibrationViewModel OSLCalibrationViewModel { get; private set; }
        public TransometerCalibrationViewModel TransometerCalibrationViewModel { get; private set; }
        public RelayCommand CancelCommand { get; set; }
        public RelayCommand<CalibrationModel.Cal> IdentifyCommand { get; set; }

        CalibrationModel.Cal m_selectedCal;
        public CalibrationModel.Cal SelectedCal
        {
            get
            {
                return m_selectedCal;
            }
            set
            {
                // The task from SetSelectedCal is not awaited, so the field may change after this
                // setter returns, once any prompt inside Cancel has been answered.
                SetSelectedCal(value);
            }
        }

        async Task SetSelectedCal(CalibrationModel.Cal value)
        {
            if (m_selectedCal != value)
            {
                // Cancel reads IsOSLCal and IsTransometerCal, which still reflect the old
                // selection at this point, so the running calibration is the one offered for
                // cancelling.
                var proceed = await Cancel();
                if (!proceed)
                {
                    // Notifying with the unchanged field makes bindings read the old selection
                    // back after the user declines.
                    RaisePropertyChanged(() => SelectedCal);
                    return;
                }

                m_selectedCal = value;

                // The as casts hand the calibration only to the sub view model of its type; the
                // other one gets null.
                OSLCalibrationViewModel.Cal = m_selectedCal as CalibrationModel.OSLCal;
                TransometerCalibrationViewModel.Cal = m_selectedCal as CalibrationModel.TransometerCal;

                RaisePropertyChanged(() => SelectedCal);
                // IsOSLCal and IsTransometerCal are computed from SelectedCal, so they need their
                // own notifications.
                RaisePropertyChanged(() => IsOSLCal);
                RaisePropertyChanged(() => IsTransometerCal);
            }
        }

        public bool IsOSLCal { get { return SelectedCal is CalibrationModel.OSLCal; } }
        public bool IsTransometerCal { get { return SelectedCal is CalibrationModel.TransometerCal; } }

        /// <summary>
        /// Returns true when nothing can be cancelled or the user confirms; false only when the
        /// user declines a prompt, in which case no cancel command runs.
        /// </summary>
        public async Task<bool> Cancel()
        {
            var ret = true;
            if (IsOSLCal && OSLCalibrationViewModel.CancelCommand.CanExecute(null))
            {
                var proceed = await AppResources.Popupper.Prompt("Cancel", "CancelCalibration_Confirmation", "Yes", "No");
                ret = proceed;
                if (ret)
                {
                    OSLCalibrationViewModel.CancelCommand.Execute(null);
                }
            }

            if (IsTransometerCal && TransometerCalibrationViewModel.CancelCommand.CanExecute(null))
            {
                var proceed = await AppResources.Popupper.Prompt("Cancel", "CancelCalibration_Confirmation", "Yes", "No");
                ret = proceed;
                if (ret)
                {
                    TransometerCalibrationViewModel.CancelCommand.Execute(null);
                }
            }

            return ret;
        }

        /// <summary>
        /// Applies list changes on the main thread: Add inserts at the reported index, Remove
        /// removes each old item by equality, and Reset rebuilds from Model; Replace and Move leave
        /// Cals unchanged.
        /// </summary>
        void OnCalsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        {
                            // Insert at specified index.
                            var index = e.NewStartingIndex;
                            // Keeps the source order; two items added at index 3 land at 3 and 4.
                            foreach (CalibrationModel.Cal item in e.NewItems)
                                Cals.Insert(index++, item);

                            // Each handled case falls through to Replace only to reach its break.
                            goto case NotifyCollectionChangedAction.Replace;
                        }

                    case NotifyCollectionChangedAction.Remove:
                        {
                            // Remove any matching
                            foreach (CalibrationModel.Cal item in e.OldItems)
                                Cals.Remove(item);

                            goto case NotifyCollectionChangedAction.Replace;
                        }

                    case NotifyCollectionChangedAction.Reset:
                        {
                            // Clear and re-add
                            Cals.Clear();
                            if (Model != null)
                                foreach (var item in Model.Cals)
                                    Cals.Add(item);

                            goto case NotifyCollectionChangedAction.Replace;
                        }
                    case NotifyCollectionChangedAction.Replace:
                        {
                            break;
                        }
                    case NotifyCollectionChangedAction.Move:
                        {
                            break;
                        }
                }
            });
        }
    }
}
