/*
 * Wraps one notification for display: its id, an icon key chosen by type, localized title, summary
 * and details, and the creation time both as local date-time text and as a relative phrase. Every
 * value is computed from the wrapped notification on each read, with nothing cached. The relative
 * phrase changes with the clock, so its owner has to call FireCreatedRelativePropertyChanged to
 * refresh bindings.
 */
using GalaSoft.MvvmLight;
using IVAApp.Notifications;
using System;
using Mirotix.Platform;
using Mirotix.Platform.Extensions;

namespace IVAApp
{
    // Single notification view model - note that each UI item will have a NotificationViewModel
    [Preserve(AllMembers = true)]
    public class NotificationViewModel
        : ViewModelBase
    {
        private readonly Notification m_notification;

        public NotificationViewModel(Notification notification)
        {
            m_notification = notification;
        }

        public string Id
        {
            get { return m_notification.Id; }
        }

        public string IconResourceId
        {
            get
            {
                // Only configuration errors and warnings have an icon; every other type returns
                // null.
                switch (m_notification.Type)
                {
                    case NotificationType.ConfigurationError: return "iconRedExclamation";
                    case NotificationType.ConfigurationWarning: return "iconWarningYellow";
                    default: return null;
                }
            }
        }

        public string Created
        {
            get
            {
                NodaTime.DateTimeZone timeZone = NodaTime.DateTimeZone.Utc;
                NodaTime.Instant instant;
                NodaTime.ZonedDateTime zoned;

                try
                {
                    // The local zone is looked up from the system zone id; any failure from here
                    // on falls through to the UTC branch.
                    timeZone = Mirotix.Shared.Report.DateTimeUtil.GetTimeZoneFromID(TimeZoneInfo.Local.Id);

                    // NodaTime's FromDateTimeUtc throws unless the value's Kind is Utc, which also
                    // sends such values to the fallback.
                    instant = NodaTime.Instant.FromDateTimeUtc(m_notification.Created);

                    zoned = instant.InZone(timeZone);

                    return zoned.ToString("yyyy-MM-dd HH:mm", System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat);
                }
                catch (Exception)
                {
                    // Fallback to UTC on error

                    string timeFormat = "{0} (UTC)";
                    // Forcing the Kind to Utc lets the fallback convert a value that the first
                    // attempt rejected; the result carries a "(UTC)" suffix so it is not read as
                    // local time.
                    instant = NodaTime.Instant.FromDateTimeUtc(DateTime.SpecifyKind(m_notification.Created, DateTimeKind.Utc));

                    zoned = instant.InUtc();

                    return string.Format(timeFormat, zoned.ToString("yyyy-MM-dd HH:mm", System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat));
                }
            }
        }

        public string CreatedRelative
        {
            // The elapsed time since creation is turned into a phrase whose words are translated
            // through Strings.T, and that phrase fills the "XAgo" template.
            get { return Strings.T("XAgo", new string[] { (DateTime.UtcNow - m_notification.Created).GetColloquialPhrase(tkey => { return Strings.T(tkey); }) }); }
        }

        public string Title
        {
            get
            {
                // Without parameters the title is translated as a plain key; with them they are
                // passed as format arguments.
                if (m_notification.TitleParameters == null || m_notification.TitleParameters.Length == 0)
                {
                    return Strings.T(m_notification.Title);
                }

                return Strings.T(m_notification.Title, m_notification.TitleParameters);
            }
        }

        public string Summary
        {
            get
            {
                if (m_notification.SummaryParameters == null || m_notification.Summary.Length == 0)
                {
                    return Strings.T(m_notification.Summary);
                }

                return Strings.T(m_notification.Summary, m_notification.SummaryParameters);
            }
        }

        public string Details
        {
            get
            {
                // Same rule as Title: a missing or empty parameter array means a plain key lookup.
                if (m_notification.DetailsParameters == null || m_notification.DetailsParameters.Length == 0)
                {
                    return Strings.T(m_notification.Details);
                }

                return Strings.T(m_notification.Details, m_notification.DetailsParameters);
            }
        }

        public void FireCreatedRelativePropertyChanged()
        {
            // Nothing else raises this property; a timer or list owner must call it.
            this.RaisePropertyChanged(() => this.CreatedRelative);
        }
    }
}
