using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.IVACore;
using Mirotix.Platform.Extensions;
using GalaSoft.MvvmLight.Command;
using Mirotix.Platform;
using Mirotix.Platform.Calibration;
using IVAApp.Notifications;

namespace IVAApp
{
    /// <summary>
    /// Runs the open/short/load (reference plane) calibration of one port's instrument: one sweep
    /// per standard, then the processing that makes the new reference plane.
    /// </summary>
    [Mirotix.Platform.Preserve(AllMembers = true)]
    public class OSLCalibrationViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Members

        private CancellationTokenSource m_cts;
        private Timer m_timer;

        private CalibrationModel.OSLCal m_cal;
        private OSLCalibrator m_calibrator;

        // Standards whose sweep completed on the current calibrator.
        private readonly HashSet<OSLStandard> m_swept = new HashSet<OSLStandard>();
        private readonly ICalKit<OSLStandard> m_calKit = new NominalCalKit();

        private RelayCommand<OSLStandard> m_sweepCommand;
        private RelayCommand m_calibrateCommand;
        private RelayCommand m_cancelCommand;

        private double m_progress;
        private string m_status;

        private bool m_isCalibrating;

        #endregion

        #region Constructor / Initialize

        public OSLCalibrationViewModel()
        {
            SweepCommand = new RelayCommand<OSLStandard>(
                async (standard) => await SweepAsync(standard),
                (standard) => Calibrator != null && !IsCalibrating);

            CalibrateCommand = new RelayCommand(
                async () => await ProcessAsync(),
                () => Calibrator != null && !IsCalibrating && IsSwept(OSLStandard.Open) && IsSwept(OSLStandard.Short) && IsSwept(OSLStandard.Load));

            CancelCommand = new RelayCommand(
                () =>
                {
                    m_cts.Cancel();
                },
                () =>
                {
                    return IsCalibrating;
                });

            // Refreshes the relative "calibrated X ago" text every second.
            m_timer = new Timer((o) =>
            {
                RaisePropertyChanged(() => LastCalDateString);
            },
            null, 1000, 1000);
        }

        #endregion

        #region Public Properties

        public CalibrationModel.OSLCal Cal
        {
            get
            {
                return m_cal;
            }
            set
            {
                if (m_cal != null)
                {
                    m_cal.Port.DeviceChanged -= OnDeviceChanged;
                }

                m_cal = value;

                if (m_cal != null)
                {
                    m_cal.Port.DeviceChanged += OnDeviceChanged;
                }

                OnDeviceChanged(null, null);
                RaisePropertyChanged(() => Cal);
                RaisePropertyChanged(() => LastCalDateString);
            }
        }

        /// <summary>
        /// Sweeps the given standard, which the user has connected to the port.
        /// </summary>
        public RelayCommand<OSLStandard> SweepCommand
        {
            get
            {
                return m_sweepCommand;
            }

            private set
            {
                Set(() => SweepCommand, ref m_sweepCommand, value);
            }
        }

        /// <summary>
        /// Makes the reference plane from the three sweeps.
        /// </summary>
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

        /// <summary>
        /// Progress of the running sweep or processing, from 0 to 1.
        /// </summary>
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

        /// <summary>
        /// Sweep progress of each standard, from 0 to 1; null while no instrument is on the port.
        /// </summary>
        public Dictionary<OSLStandard, double> SweepProgress
        {
            get
            {
                return Calibrator != null ? Calibrator.SweepProgress : null;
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
                if (Set(() => IsCalibrating, ref m_isCalibrating, value))
                {
                    RaiseCanExecuteChanged();
                }
            }
        }

        public string LastCalDateString
        {
            get
            {
                if (Cal != null)
                {
                    if (Cal.Date.HasValue)
                    {
                        return Strings.T("LastCalibratedXAgo", (DateTime.UtcNow - Cal.Date.Value).GetColloquialPhrase(null).ToLower());
                    }
                }

                return Strings.T("NotCalibrated");
            }
        }

        /// <summary>
        /// True once the standard's sweep has completed and is still held by the calibrator.
        /// </summary>
        public bool IsSwept(OSLStandard standard)
        {
            return Calibrator != null && m_swept.Contains(standard) && Calibrator.SweepProgress[standard] > 0;
        }

        private OSLCalibrator Calibrator
        {
            get
            {
                return m_calibrator;
            }

            set
            {
                m_calibrator = value;
                // Sweeps belong to the calibrator they were made with.
                m_swept.Clear();

                RaisePropertyChanged(() => SweepProgress);
                RaiseCanExecuteChanged();
            }
        }

        #endregion

        #region Calibration

        private async Task SweepAsync(OSLStandard standard)
        {
            var calibrator = Calibrator;
            m_cts = new CancellationTokenSource();
            IsCalibrating = true;
            Progress = 0;
            Status = Strings.T(standard.ToString());
            try
            {
                m_swept.Remove(standard);
                calibrator.SetupCalibrationSweep(standard);
                await calibrator.Sweep(m_cts.Token)
                    .Do(e => OnProgress(e))
                    .LastOrDefaultAsync()
                    .ToTask(m_cts.Token);

                // A cancelled sweep is incomplete, so it is dropped.
                if (m_cts.IsCancellationRequested)
                    calibrator.ClearSweep(standard);
                else
                    m_swept.Add(standard);
            }
            catch (Exception e)
            {
                calibrator.ClearSweep(standard);
                if (!m_cts.IsCancellationRequested)
                    OnError(e);
            }
            finally
            {
                Status = null;
                RaisePropertyChanged(() => SweepProgress);
                IsCalibrating = false;
            }
        }

        private async Task ProcessAsync()
        {
            var calibrator = Calibrator;
            var iva = Cal.Port.IVA;
            m_cts = new CancellationTokenSource();
            IsCalibrating = true;
            Progress = 0;
            Status = Strings.T("Calibrate");
            try
            {
                await calibrator.ProcessSweeps(m_calKit, m_cts.Token)
                    .Do(e => OnProgress(e))
                    .LastOrDefaultAsync()
                    // Processing stops silently when cancelled, so the wait ends on the token.
                    .ToTask(m_cts.Token);

                if (!m_cts.IsCancellationRequested)
                {
                    // The new reference plane is checked at once rather than at the next poll, so
                    // the port shows its status as soon as the calibration is done.
                    iva.Calibration.ReferencePlane.Validate(DateTime.UtcNow, iva.Info.ControlBoardTemp_C.Value);
                    calibrator.Reset();
                    m_swept.Clear();
                }
            }
            catch (Exception e)
            {
                if (!m_cts.IsCancellationRequested)
                    OnError(e);
            }
            finally
            {
                Status = null;
                RaisePropertyChanged(() => SweepProgress);
                RaisePropertyChanged(() => LastCalDateString);
                IsCalibrating = false;
            }
        }

        private void RaiseCanExecuteChanged()
        {
            // CanExecute is re-queried on the main thread because state changes can arrive from
            // the sweep's worker thread.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                SweepCommand.RaiseCanExecuteChanged();
                CalibrateCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            });
        }

        #endregion

        #region Event Handlers

        private void OnDeviceChanged(object sender, EventArgs e)
        {
            // A new calibrator is made only when the instrument on the port changes, so sweeps
            // already taken are kept while it stays.
            var iva = Cal != null ? Cal.Port.IVA : null;
            if (iva == null)
            {
                if (Calibrator != null)
                    Calibrator = null;
            }
            else if (Calibrator == null || Calibrator.IVAIdentifier != iva.Identifier)
            {
                Calibrator = new OSLCalibrator(iva);
            }
            else
            {
                RaiseCanExecuteChanged();
            }
        }

        private void OnProgress(OSLCalibrator.CalibrationProgressEventArgs e)
        {
            Progress = e.Progress;
        }

        private void OnError(Exception e)
        {
            AppResources.NotificationManager.AddNotification(
                new IVAApp.Notifications.Notification(
                    NotificationType.CalibrationError,
                    String.Format("{0} ({1})",
                        Strings.T("Error_IVACalibrationFailed"),
                        m_cal.Port.Name),
                    e.Message,
                    e.StackTrace));
        }

        #endregion

        /// <summary>
        /// The nominal reflection of the standards: an open reflects +1, a short -1 and a matched
        /// load nothing, at every frequency.
        /// </summary>
        private class NominalCalKit : ICalKit<OSLStandard>
        {
            public ComplexNumber GetReflectionCoefficient(OSLStandard standard, double frequency_kHz)
            {
                switch (standard)
                {
                    case OSLStandard.Open:
                        return new ComplexNumber(1, 0);
                    case OSLStandard.Short:
                        return new ComplexNumber(-1, 0);
                    default:
                        return new ComplexNumber(0, 0);
                }
            }
        }
    }
}
