/*
 * Describes a named, coloured point shown on a plot axis. Color, Point and Visible raise Changed
 * on every set, even when the value does not change, while Name is fixed at construction.
 */
using System;

using Color = System.Drawing.Color;

using Mirotix.Platform;

namespace Mirotix.Shared.Report.Version1.Plotting
{
    public class Marker
    {
        private string m_name;
        private Color m_color;
        private PointD m_point;
        private bool m_visible; // whether or not this marker is visible

        public Marker(string name, Color color, PointD point, bool visible)
        {
            m_name = name;
            m_color = color;
            m_point = point;
            m_visible = visible;
        }

        #region event handling

        public event EventHandler Changed;

        #endregion // event handling

        #region properties

        public string Name
        {
            get { return m_name; }
        }

        public Color Color
        {
            get { return m_color; }
            set { m_color = value; OnChanged(EventArgs.Empty); }
        }

        public PointD Point
        {
            get { return m_point; }
            set { m_point = value; OnChanged(EventArgs.Empty); }
        }

        public bool Visible
        {
            get { return m_visible; }
            set { m_visible = value; OnChanged(EventArgs.Empty); }
        }

        #endregion // properties

        #region methods

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed on another thread
        /// between the null check and the call cannot cause a NullReferenceException.
        /// </summary>
        protected void OnChanged(EventArgs e)
        {
            EventHandler handler = Changed;

            if(null != handler)
            {
                handler(this, e);
            }
        }

        #endregion // methods
    }
}
