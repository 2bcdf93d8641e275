/*
 * Drives a two-port transmission calibration from the UI. Assigning Cal subscribes to each port's
 * DeviceChanged. That handler creates the calibrator once and hands it the IVA of ports 0 and 1.
 * The calibrator's Progress, StateChanged and Error events then update Progress, Status and
 * IsCalibrating, or post a notification. CalibrateCommand asks the user, identifies, and starts a
 * run with a fresh cancellation source that CancelCommand cancels. A one-second timer re-raises
 * LastCalDateString so its relative age keeps advancing.
 */
using System;
using System.Linq;
using System.Threading;
using Gardezo.IVACore;
using Mirotix.Platform.Extensions;
using GalaSoft.MvvmLight.Command;
using Mirotix.Platform;
using IVAApp.Notifications;

namespace IVAApp
{
    [Mirotix.Platform.Preserve(AllMembers = true)]
	public class TransometerCalibrationViewModel : GalaSoft.MvvmLight.ViewModelBase
	{
        #region Members

        /// <summary>
        /// Replaced at the start of each run, so CancelCommand cancels the source created by the
        /// most recent run.
        /// </summary>
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Kept in a field so the timer stays referenced. It first fires after 1000 ms, then every
        /// 1000 ms.
        /// </summary>
        private Timer m_timer;

        private CalibrationModel.TransometerCal m_cal;

        private RelayCommand m_calibrateCommand;
        private RelayCommand m_cancelCommand;

        private double m_progress;
        private string m_status;

        private bool m_isCalibrating;

        #endregion

        #region Constructor / Initialize

        public TransometerCalibrationViewModel()
        {
            CalibrateCommand = new RelayCommand(
               async () =>
               {
                   // If the user declines or Cal is null, nothing is identified and no run starts.
                   bool doCal = await AppResources.Popupper.Prompt("TransmissionCalibration_Title", "TransmissionCalibration_Message", "Continue", "Cancel");
                   if (doCal && m_cal != null)
                   {
                       m_cal.Identify(0);
                       // A new source per run keeps a cancel issued during an earlier run from
                       // affecting this one.
                       m_cts = new CancellationTokenSource();
                       await Calibrator.CalibrateAsync(m_cts.Token);
                   }
               },
                () =>
               {
                   // This becomes true only after Cal is set and OnDeviceChanged has created a
                   // calibrator. It is re-queried only when RaiseCanExecuteChanged is called.
                   return m_cal != null && Calibrator != null && Calibrator.CanCalibrate && !IsCalibrating;
               });
           
            CancelCommand = new RelayCommand(
                () =>
                {
                    m_cts.Cancel();
                },
                () =>
                {
                    // IsCalibrating is set only from the calibrator's state events, so cancel is
                    // offered only while the calibrator reports a non-IDLE state.
                    return IsCalibrating;
                });

            // The callback runs on a thread-pool thread. It only raises the change, so the "ago"
            // text advances even when nothing else changes.
            m_timer = new Timer((o) => 
            {
                RaisePropertyChanged(() => LastCalDateString);
            }, 
            null, 1000, 1000);
        }

        #endregion

        #region Public Properties

        public CalibrationModel.TransometerCal Cal
        {
            get
            {
                return m_cal;
            }
            set
            {
                // Unhooks the old ports first, so a replaced Cal's ports no longer drive this view
                // model.
                if (m_cal != null)
                {
                    foreach (PortModel pm in m_cal.Ports)
                    {
                        pm.DeviceChanged -= OnDeviceChanged;
                    }
                }

                m_cal = value;

                if (m_cal != null)
                {
                    foreach (PortModel pm in m_cal.Ports)
                    {
                        pm.DeviceChanged += OnDeviceChanged;
                    }
                }

                // Called directly with null arguments so the calibrator binding and command states
                // refresh at once for the new value, including null.
                OnDeviceChanged(null, null);
            }
        }

        public RelayCommand CalibrateCommand
		{
            get
            {
                return m_calibrateCommand;
            }

            private set
            {
                Set(() => CalibrateCommand, ref m_calibrateCommand, value);
            }
        }
        
        public RelayCommand CancelCommand
		{
            get
            {
                return m_cancelCommand;
            }

            private set
            {
                Set(() => CancelCommand, ref m_cancelCommand, value);
            }
        }
        
        public double Progress
		{
            get
            {
                return m_progress;
            }

            private set
            {
                Set(() => Progress, ref m_progress, value);
            }
        }
        
        public string Status
		{
            get
            {
                return m_status;
            }

            private set
            {
                Set(() => Status, ref m_status, value);
            }
        }
        
        public bool IsCalibrating
		{
            get
            {
                return m_isCalibrating;
            }

            private set
            {
                // Set returns true only on an actual change, so commands are re-queried on
                // transitions, not on repeated identical states.
                if (Set(() => IsCalibrating, ref m_isCalibrating, value))
                {
                    // Dispatched so command re-evaluation runs on the main thread, whichever
                    // thread raised the state event.
                    AppResources.MainThreadDispatcher.Invoke(() =>
                    {
                        CalibrateCommand.RaiseCanExecuteChanged();
                        CancelCommand.RaiseCanExecuteChanged();
                    });
                }
            }
        }

        private TransometerCalibrator Calibrator
        {
            get
            {
                return m_calibrator;
            }

            set
            {
                // Detaching from the previous calibrator stops its events from updating this view
                // model after replacement.
                if (m_calibrator != null)
                {
                    m_calibrator.Progress -= OnProgress;
                    m_calibrator.StateChanged -= OnStateChanged;
                    m_calibrator.Error -= OnError;
                }
				
				m_calibrator = value;

                if (m_calibrator != null)
                {
                    m_calibrator.Progress += OnProgress;
                    m_calibrator.StateChanged += OnStateChanged;
                    m_calibrator.Error += OnError;
                }

                // A null property name signals that every property may have changed.
                RaisePropertyChanged(null);

                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    CalibrateCommand.RaiseCanExecuteChanged();
                    CancelCommand.RaiseCanExecuteChanged();
                });
            }
        }

        #endregion

        #region Public Methods

        private TransometerCalibrator m_calibrator;
        public string LastCalDateString
        {
            get
            {
                if (Cal != null)
                {
                    if (Cal.Date.HasValue)
                    {
                        // For example, a Date three hours before now gives a three-hour span. It
                        // becomes a colloquial phrase, is lowercased and is inserted into the
                        // LastCalibratedXAgo text.
                        return Strings.T("LastCalibratedXAgo", (DateTime.UtcNow - Cal.Date.Value).GetColloquialPhrase(null).ToLower());
					}
				}

                return Strings.T("NotCalibrated");
            }
        }

        #endregion

        #region Event Handlers

        private void OnDeviceChanged(object sender, EventArgs e)
		{
            if (Cal != null)
            {
                if (Calibrator == null)
                {
                    Calibrator = new TransometerCalibrator();
                }

                // The calibrator is reused across device changes and only rebinds IVA0 and IVA1.
                // Cal.Ports therefore needs at least two entries.
                Calibrator.IVA0 = Cal.Ports[0].IVA;
                Calibrator.IVA1 = Cal.Ports[1].IVA;
            }

            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                CalibrateCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            });
        }

        private void OnProgress(object sender, ProgressEventArgs e)
        {
            // Percentage is on a 0–100 scale and Progress on 0–1, so 45 becomes 0.45.
            Progress = e.Percentage / 100d;
            // The event message is treated as a translation key.
            Status = Strings.T(e.Message);
        }

        private void OnStateChanged(object sender, EventArgs<TransometerCalState> e)
        {
            // Every state other than IDLE counts as calibrating.
            IsCalibrating = e.Value != TransometerCalState.IDLE;
        }

        private void OnError(object sender, ExceptionEventArgs e)
        {
            // The first text joins the translated failure message with the port names separated by
            // " / ". For example, ports A and B give "... (A / B)", and a null Cal gives empty
            // parentheses.
            AppResources.NotificationManager.AddNotification(
                new IVAApp.Notifications.Notification(
                    NotificationType.CalibrationError, 
                    String.Format("{0} ({1})", 
                        Strings.T("Error_IVACalibrationFailed"), 
                        String.Join(" / ", m_cal != null ? m_cal.Ports.Select((pm) => pm.Name) : Enumerable.Empty<string>())),
                    e.Exception.Message,
                    e.Exception.StackTrace));
        }

        #endregion
    }
}
