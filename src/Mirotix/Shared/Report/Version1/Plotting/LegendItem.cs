using System;

namespace Mirotix.Shared.Report.Version1.Plotting
{
	/// <summary>
	/// A legend item; i.e. a series that can have its text and visibility changed.
	/// </summary>
	public class LegendItem
	{
		/// <summary>
		/// Name identifies the series and cannot change; Text and Visible can be changed by the
		/// user.
		/// </summary>
		private string m_name;
		public string Name { get { return m_name; } }

		private string m_text;
		/// <summary>
		/// Changed is raised on every assignment, even when the value stays the same.
		/// </summary>
		public string Text { get { return m_text; } set { m_text = value; OnChanged(EventArgs.Empty); } }

		private bool m_visible;
		public bool Visible { get { return m_visible; } set { m_visible = value; OnChanged(EventArgs.Empty); } }

		/// <summary>
		/// Initialises a new instance of the <see cref="Mirotix.Shared.Report.Version1.Plotting.LegendItem"/> class.
		/// </summary>
		public LegendItem(string name, string text, bool visible)
		{
			m_name = name;
			m_text = text;
			m_visible = visible;
		}

		/// <summary>
		/// Raised when the item changes.
		/// </summary>
		public event EventHandler Changed;

		/// <summary>
		/// Raises the Changed event.
		/// </summary>
		protected void OnChanged(EventArgs e)
		{
			// Checks for subscribers first, because raising an event with no handlers would throw
			// a NullReferenceException.
			if (Changed != null)
			{
				Changed(this, e);
			}
		}
	}
}
