namespace IVAApp.WPF
{
    using System;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Windows.Data;
    using IVAApp.WPF.Views;

    /// <summary>
    /// Gives the view of the page the navigation selects: a <see cref="ModeView"/> for each mode
    /// (kept while its mode lives), the settings and notifications views; the other pages have
    /// no view of their own.
    /// </summary>
    public class PageViewConverter : IValueConverter
    {
        private readonly ConditionalWeakTable<ModeModel, ModeView> m_modeViews = new ConditionalWeakTable<ModeModel, ModeView>();
        private SettingsView m_settingsView;
        private NotificationsView m_notificationsView;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var page = value as NavigationViewModel.PageShortcut;
            if (page == null)
            {
                return null;
            }

            switch (page.PageType)
            {
                case NavigationViewModel.PageType.Mode:
                    return this.m_modeViews.GetValue(page.Mode, mode => new ModeView(mode));
                case NavigationViewModel.PageType.Settings:
                    return this.m_settingsView ?? (this.m_settingsView = new SettingsView());
                case NavigationViewModel.PageType.Notifications:
                    return this.m_notificationsView ?? (this.m_notificationsView = new NotificationsView());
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
