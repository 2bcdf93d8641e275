using System;
using System.Collections.Generic;

using Color = System.Drawing.Color;

using Mirotix.Platform;
using Range = Mirotix.Platform.Range;

namespace Mirotix.Shared.Report.Version1.Plotting
{
    /// <summary>
    /// Represents a Y axis on a plot. A Y axis object can be given to multiple, completely separate
    /// plots simultaneously.
    /// </summary>
    public class YAxis
    {
        private string m_name;
        private string m_units;
        private Color m_color;
        /// <summary>
        /// Null means no reference line.
        /// </summary>
        private double? m_reference; // optional reference line across the whole plot
        private bool m_visible; // whether or not this axis is visible

        private Range m_range = new Range(0, 10); // default range is some faux range of 10 values (undefined)        
        /// <summary>
        /// Both lists are exposed. Items added to them directly are not subscribed, but Clear still
        /// removes them.
        /// </summary>
        private List<Trace> m_traces = new List<Trace>(); // collection of traces for this axis
        private List<Marker> m_markers = new List<Marker>(); // collection of markers for this axis

        /// <summary>
        /// Creates a new y axis to be later used by a plot object
        /// </summary>
        public YAxis(string name, string units, Color color, bool visible)
        {
            m_name = name;
            m_color = color;
            m_units = units;
            m_visible = visible;
        }

        #region properties

        public string Name
        {
            get { return m_name; }
        }

        public Color Color
        {
            get { return m_color; }
            set { m_color = value; }
        }

        public string Units
        {
            get { return m_units; }
            set { m_units = value; }
        }

        /// <summary>
        /// Indicates an optional reference value for the axis. This reference will be displayed
        /// on the plot as a line parallel to the X axis, or possible just a tick mark on the
        /// Y axis.
        /// </summary>
        public double? Reference
        {
            get { return m_reference; }
            set { m_reference = value; }
        }

        public Range Range
        {
            get { return m_range; }
            set { m_range = value; }
        }

        public bool Visible
        {
            get { return m_visible; }
            set { m_visible = value; }
        }

        public List<Trace> Traces
        {
            get { return m_traces; }
        }

        #endregion // properties

        #region methods

        /// <summary>
        /// The axis subscribes to the trace's PointChanged. A trace added twice is listed twice and
        /// subscribed twice.
        /// </summary>
        public void AddTrace(Trace trace)
        {
            m_traces.Add(trace);
            trace.PointChanged += OnPointChanged;
        }

        /// <summary>
        /// The handlers are empty, but the subscriptions keep the trace and axis linked until Clear
        /// runs.
        /// </summary>
        private void OnPointChanged(Object sender, Trace.PointChangedEventArgs e)
        {
        }

        #endregion // methods

        #region markers

        public List<Marker> Markers
        {
            get { return m_markers; }
        }

        /// <summary>
        /// Markers follow the same rules as AddTrace, with their Changed event.
        /// </summary>
        public void AddMarker(Marker marker)
        {
            m_markers.Add(marker);
            marker.Changed += OnMarkerChanged;
        }

        private void OnMarkerChanged(Object sender, EventArgs e)
        {

        }

        #endregion // markers

        #region methods

        /// <summary>
        /// Clears out all internal collections so that any item that implements IDisposable can
        /// be properly garbage collected.
        /// </summary>
        public void Clear()
        {
            // Unsubscribes before clearing, because after Clear the lists no longer reach the
            // traces and markers to detach them. This axis may belong to several plots, and all of
            // them lose its traces and markers.
            foreach (Trace trace in m_traces)
            {
                trace.PointChanged -= OnPointChanged;
            }

            m_traces.Clear();

            foreach (Marker marker in m_markers)
            {
                marker.Changed -= OnMarkerChanged;
            }

            m_markers.Clear();
        }

        #endregion // methods
    }
}
