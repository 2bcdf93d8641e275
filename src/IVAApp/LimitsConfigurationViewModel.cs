/*
 * Lists the limits from the channel mode's user state that can apply to one trace, lets the user
 * tick them, and writes the ticked ones back as the trace's LimitResults when ApplyCommand runs. A
 * limit is listed when its measurement type equals the trace type and the X and Y units of both
 * the trace and the limit are among the units generated for that type. A limit that is already
 * applied to the trace is listed as well. State and trace events keep the list current, and
 * Dispose detaches those handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;


namespace IVAApp
{
    [Preserve(AllMembers = true)]
    public class LimitsConfigurationViewModel : GalaSoft.MvvmLight.ViewModelBase, IDisposable
    {
        private readonly TraceModel m_trace;
        private readonly UserStateModel m_state;

        public LimitsConfigurationViewModel(TraceModel trace)
        {
            m_trace = trace;
            m_state = trace.Channel.Mode.UserState;
            CreateLimitVMs();
            m_state.LimitAdded += OnLimitAdded;
            m_state.LimitRemoved += OnLimitRemoved;
            m_state.LimitPropertyChanged += OnLimitPropertyChanged;
            m_trace.PropertyChanged += OnTracePropertyChanged;
        }

        public void Dispose()
        {
            m_state.LimitAdded -= OnLimitAdded;
            m_state.LimitRemoved -= OnLimitRemoved;
            m_state.LimitPropertyChanged -= OnLimitPropertyChanged;
            m_trace.PropertyChanged -= OnTracePropertyChanged;
        }

        private ObservableCollection<LimitViewModel> m_limits;
        public ObservableCollection<LimitViewModel> Limits
        {
            get { return m_limits; }
            set { Set(() => Limits, ref m_limits, value); }
        }

        private RelayCommand m_applyCommand;
        public RelayCommand ApplyCommand
        {
            get
            {
                return m_applyCommand ?? (m_applyCommand = new RelayCommand(() =>
                {
                    // Replaces the trace's whole result list: unticked limits drop off the trace
                    // and each ticked one gets a new LimitResult.
                    m_trace.LimitResults = Limits.Where(limit => limit.IsSelected).Select(limit => new LimitResult(limit.Model)).ToList();
                }));
            }
        }

        private RelayCommand m_gotoLimitsCommand;
        public RelayCommand GotoLimitsCommand
        {
            get
            {
                return m_gotoLimitsCommand ?? (m_gotoLimitsCommand = new RelayCommand(() =>
                {
                    // Navigates by sending the Limits page shortcut through the default Messenger;
                    // First throws if no such shortcut exists.
                    Messenger.Default.Send(AppResources.NavigationViewModel.PageShortcuts.First(shortcut => shortcut.PageType == NavigationViewModel.PageType.Limits));
                }));
            }
        }

        private void CreateLimitVMs()
        {
            List<LimitViewModel> limits = new List<LimitViewModel>();
            // Rebuilds the whole collection, so ticks that were not yet applied reset to the
            // trace's current LimitResults.
            foreach (Limit limit in m_state.Limits)
            {
                List<Unit> xUnits = LimitViewModel.GenerateXUnits(m_trace.Type);
                List<Unit> yUnits = LimitViewModel.GenerateYUnits(m_trace.Type);
                // Applied limits are listed and ticked even if they fail the compatibility test
                // below, which lets ApplyCommand drop them.
                bool isLimitApplied = m_trace.LimitResults.Select(lr => lr.Definition).Contains(limit);
                if ((m_trace.Type == limit.MeasurementType &&
                    xUnits.Contains(m_trace.XAxisUnit) &&
                    yUnits.Contains(m_trace.Format) &&
                    xUnits.Contains(limit.XUnit) &&
                    yUnits.Contains(limit.YUnit)) || isLimitApplied)
                {
                    limits.Add(new LimitViewModel(limit) { IsSelected = isLimitApplied });
                }
            }
            Limits = new ObservableCollection<LimitViewModel>(limits);
        }

        private void OnLimitAdded(object sender, EventArgs<Limit> e)
        {
            List<Unit> xUnits = LimitViewModel.GenerateXUnits(m_trace.Type);
            List<Unit> yUnits = LimitViewModel.GenerateYUnits(m_trace.Type);
            // Same compatibility test as CreateLimitVMs but without the applied case; a newly
            // added limit starts unticked.
            if (m_trace.Type == e.Value.MeasurementType &&
                xUnits.Contains(m_trace.XAxisUnit) &&
                yUnits.Contains(m_trace.Format) &&
                xUnits.Contains(e.Value.XUnit) &&
                yUnits.Contains(e.Value.YUnit))
            {
                Limits.Add(new LimitViewModel(e.Value));
            }
        }

        private void OnLimitRemoved(object sender, EventArgs<Limit> e)
        {
            // Matches by the limit's Equals; removing a limit that was never listed does nothing.
            LimitViewModel vm = Limits.FirstOrDefault(vm2 => vm2.Model.Equals(e.Value));
            if (vm != null)
            {
                Limits.Remove(vm);
            }
        }

        private void OnLimitPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // These three properties decide compatibility, so the list is rebuilt; other limit
            // edits leave it untouched.
            if (e.PropertyName == "MeasurementType" || e.PropertyName == "XUnit" || e.PropertyName == "YUnit")
            {
                CreateLimitVMs();
            }
        }

        private void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The trace type decides which units are generated and which limits match, so the list
            // is rebuilt.
            if (e.PropertyName == "Type")
            {
                CreateLimitVMs();
            }
        }
    }
}
