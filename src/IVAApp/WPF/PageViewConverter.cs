/*
 * Turns the navigation's selected page shortcut into the view to show, creating each view on first
 * request and returning the same instance afterwards, so switching pages keeps each view's state.
 * Mode views are cached per mode model in a weak table, fixed pages in one field each, and all
 * caches belong to this converter instance, so two converters build separate views.
 */
namespace IVAApp.WPF
{
    using System;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Windows.Data;
    using IVAApp.WPF.Views;

    /// <summary>
    /// Gives the view of the page the navigation selects: a <see cref="ModeView"/> for each mode
    /// (kept while its mode lives), and one view for each fixed page; AddMode has none, as
    /// selecting it creates a mode.
    /// </summary>
    public class PageViewConverter : IValueConverter
    {
        /// <summary>
        /// Keys are held weakly: a mode's view lives only while its mode model is referenced
        /// elsewhere, and a removed mode's view can be collected without explicit cleanup.
        /// </summary>
        private readonly ConditionalWeakTable<ModeModel, ModeView> m_modeViews = new ConditionalWeakTable<ModeModel, ModeView>();
        private SettingsView m_settingsView;
        private NotificationsView m_notificationsView;
        private DevicesView m_devicesView;
        private CalibrationView m_calibrationView;
        private StimulusView m_stimulusView;
        private LimitsView m_limitsView;
        private ReportView m_reportView;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a page shortcut, including null, shows no view.
            var page = value as NavigationViewModel.PageShortcut;
            if (page == null)
            {
                return null;
            }

            switch (page.PageType)
            {
                case NavigationViewModel.PageType.Mode:
                    // GetValue runs the factory only when this mode has no view yet.
                    return this.m_modeViews.GetValue(page.Mode, mode => new ModeView(mode));
                case NavigationViewModel.PageType.Settings:
                    return this.m_settingsView ?? (this.m_settingsView = new SettingsView());
                case NavigationViewModel.PageType.Notifications:
                    return this.m_notificationsView ?? (this.m_notificationsView = new NotificationsView());
                case NavigationViewModel.PageType.Devices:
                    return this.m_devicesView ?? (this.m_devicesView = new DevicesView());
                case NavigationViewModel.PageType.Calibration:
                    return this.m_calibrationView ?? (this.m_calibrationView = new CalibrationView());
                case NavigationViewModel.PageType.Stimulus:
                    return this.m_stimulusView ?? (this.m_stimulusView = new StimulusView());
                case NavigationViewModel.PageType.Limits:
                    return this.m_limitsView ?? (this.m_limitsView = new LimitsView());
                case NavigationViewModel.PageType.Report:
                    return this.m_reportView ?? (this.m_reportView = new ReportView());
                // Any other page type gives no view.
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
