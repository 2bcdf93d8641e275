/*
 * Keeps a lock-guarded list of notifications and raises events as entries are added, removed or
 * cleared. Foreground additions stamp the creation time and raise both an added and an alert
 * event, while background additions only insert and raise their own event. The list is capped at
 * 100 by dropping the first entry on insert, entries older than ten days can be purged, and the
 * contents can be written to a text file using Notification.ToString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirotix.Platform;
using Xamarin;

namespace IVAApp.Notifications
{
	public class NotificationManager
	{
		private readonly TimeSpan MAX_AGE = TimeSpan.FromDays(10);
		private readonly int MAX_COUNT = 100;
		private List<Notification> m_notifications = new List<Notification>();

		public event EventHandler<EventArgs<Notification>> NotificationAlert;
		public event EventHandler<EventArgs<Notification>> NotificationAdded;
		public event EventHandler<EventArgs<Notification>> BackgroundNotificationAdded;
		public event EventHandler<EventArgs<Notification>> NotificationRemoved;
		public event EventHandler<EventArgs<Notification>> BackgroundNotificationRemoved;
		public event EventHandler NotificationsCleared;

		/// <summary>
		/// Reports to Insights, critical when terminating, logs the notification, and adds it
		/// through the shared AppResources manager rather than this instance.
		/// </summary>
		public void AddSystemExceptonNotification(object exceptionObject, bool isTerminating = false)
		{
			var exception = exceptionObject as Exception;

			Insights.Report(exception, isTerminating ? Insights.Severity.Critical : Insights.Severity.Error);

			// When the object is not an Exception, its ToString becomes the summary and no details
			// are kept.
			var n = new Notification(NotificationType.Error, "Error_SystemException_Title", exception != null ? exception.Message : exceptionObject.ToString(), exception != null ? exception.ToString() : null);
			Console.WriteLine("[NotificationManager] {0}", n);
			AppResources.NotificationManager.AddNotification(n);
		}

		public void AddNotification(Notification n)
		{
			// Overwrites any earlier time, so the ten-day expiry counts from when it was added.
			n.Created = DateTime.UtcNow;
			InsertNotification(n);
			if (NotificationAdded != null)
				NotificationAdded(this, new EventArgs<Notification>(n));

			if (NotificationAlert != null)
				NotificationAlert(this, new EventArgs<Notification>(n));
		}

		public void AddBackgroundNotification(Notification n)
		{
			InsertNotification(n);
			if (BackgroundNotificationAdded != null)
				BackgroundNotificationAdded(this, new EventArgs<Notification>(n));
		}

		public void RemoveNotification(Notification n)
		{
			lock (m_notifications)
			{
				if (m_notifications.Contains(n))
					m_notifications.Remove(n);
			}
			// Clearable entries raise NotificationRemoved and others raise
			// BackgroundNotificationRemoved; the event fires even if the entry was not in the
			// list.
			if (n.IsClearable)
			{
				if (NotificationRemoved != null)
				{
					NotificationRemoved(this, new EventArgs<Notification>(n));
					return;
				}
			}
			else
			{
				if (BackgroundNotificationRemoved != null)
					BackgroundNotificationRemoved(this, new EventArgs<Notification>(n));
			}
		}

		public void ClearNotifications()
		{
			lock (m_notifications)
				m_notifications = m_notifications.Where(n => !n.IsClearable).ToList();

			if (NotificationsCleared != null)
				NotificationsCleared(this, EventArgs.Empty);
		}

		public Notification[] Notifications
		{
			get
			{
				lock (m_notifications)
					return m_notifications.ToArray();
			}
		}

		public void RemoveExpiredNotifications()
		{
			var oldest = DateTime.UtcNow - MAX_AGE;
			// Iterates the snapshot, so RemoveNotification can change the list during the loop.
			foreach (var n in Notifications)
			{
				if (n.Created < oldest)
					RemoveNotification(n);
			}
		}

		public void Save(string fileName)
		{
			using (var sw = new StreamWriter(fileName))
			{
				foreach (var n in Notifications)
				{
					// Each notification's multi-line text is followed by a blank line.
					sw.Write(n + "\n\n");
				}
			}
		}

		public void InsertNotification(Notification n)
		{
			lock (m_notifications)
			{
				// At 100 entries the first-inserted one is removed, raising its removal event,
				// before the new one is added; C# locks are re-entrant, so RemoveNotification can
				// take this lock again.
				if (m_notifications.Count == MAX_COUNT)
					RemoveNotification(m_notifications[0]);
				m_notifications.Add(n);
			}
		}
	}
}
