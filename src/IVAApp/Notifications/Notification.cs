/*
 * Represents one user-facing notification whose title, summary and details are localization keys
 * with optional format parameters, and renders it as plain text for logging and saving.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Mirotix.Platform;

namespace IVAApp.Notifications
{
	public class Notification
	{
		/// <summary>
		/// Gives the notification a fresh id and the current UTC time.
		/// </summary>
		public Notification(NotificationType type, string title, string summary, string details = null) :
			this(ConfigurationManager.NewId(), DateTime.UtcNow, type, title, summary, details)
		{
		}

		public Notification(string id, DateTime created, NotificationType type, string title, string summary, string details)
		{
			Id = id;
			Created = created;
			Type = type;
			Title = title;
			Summary = summary;
			Details = details;
			// Starts out clearable; NotificationManager.ClearNotifications keeps only entries
			// where this is false.
			IsClearable = true;
		}

		public string Id { get; set; }
		public DateTime Created { get; set; }
		public NotificationType Type { get; set; }
		public string Title { get; set; }
		public string[] TitleParameters { get; set; }
		public string Summary { get; set; }
		public string[] SummaryParameters { get; set; }
		public string Details { get; set; }
		public string[] DetailsParameters { get; set; }
		public bool IsClearable { get; set; }

		public override string ToString()
		{
			var result = new StringBuilder();

			// Text is resolved with the fixed en-US culture, so logs and saved files do not depend
			// on the device language.
			var culture = new CultureInfo("en-US");
			result.AppendLine(Type + " Notification: " + Id);
			result.AppendLine("Created: " + Created.ToString("u"));
			// Parameters are passed to Strings.T only when there are some; otherwise the key is
			// translated without format arguments.
			result.AppendLine("Title: " + ((TitleParameters != null && TitleParameters.Length > 0) ? Strings.T(culture, Title, TitleParameters.Cast<object>().ToArray()) : Strings.T(culture, Title)));
			result.AppendLine("Summary: " + ((SummaryParameters != null && SummaryParameters.Length > 0) ? Strings.T(culture, Summary, SummaryParameters.Cast<object>().ToArray()) : Strings.T(culture, Summary)));
			// A null Details leaves its line out entirely.
			if (Details != null)
			{
				result.AppendLine("Details: " + ((DetailsParameters != null && DetailsParameters.Length > 0) ? Strings.T(culture, Details, DetailsParameters.Cast<object>().ToArray()) : Strings.T(culture, Details)));
			}
			return result.ToString();
		}
	}
}
