using System;
using System.Collections.Generic;
using System.Linq;

using Color = System.Drawing.Color;

using Mirotix.Platform;

namespace Mirotix.Shared.Report.Version1.Plotting
{
    /// <summary>
    /// Represents a group of ordered pairs in a plot. A given trace could be part of more than one
    /// plot at a time or could be contained by exactly one plot.
    /// </summary>
    public class Trace
    {
        #region private members

        private string m_name;

        private Color m_color;
        /// <summary>
        /// Exposed through Points, so changes made directly on the list raise no PointChanged.
        /// </summary>
        private List<PointD> m_points;

        #endregion // private members

        #region constructor

        public Trace(string name, Color color)
        {
            m_name = name;
            m_color = color;
            m_points = new List<PointD>();
        }

        #endregion // constructor

        #region properties

        public string Name
        {
            get { return m_name; }
        }

        #endregion // properties

        #region event handling

        public event EventHandler<PointChangedEventArgs> PointChanged;

        #endregion // event handling

        #region properties

        public Color Color
        {
            get { return m_color; }
        }

        public List<PointD> Points
        {
            get { return m_points; }
        }

        #endregion properties

        #region public methods

        public void AddPoint(Double x, Double y)
        {
            // Appending is SetPoint at index Count, so it also raises PointChanged.
            SetPoint(m_points.Count, x, y);
        }

        /// <summary>
        /// The index of the point is zero based. Setting a point that already exists would
        /// replace that point. Setting a new point would be the equivalent of calling AddPoint
        /// or if you attempt to set a point past this amount, error occurs
        /// </summary>
        public void SetPoint(int index, Double x, Double y)
        {
            // A negative index reaches the list indexer and throws ArgumentOutOfRangeException,
            // not the IndexOutOfRangeException below.
            if(index < m_points.Count)
            {
                m_points[index] = new PointD(x, y);
            }
            else if(index == m_points.Count)
            {
                m_points.Add(new PointD(x, y));
            }
            else
            {
                throw new IndexOutOfRangeException("index must be less than or equal to Points.Count");
            }

            // Raised after both a replace and an append, with the index that changed.
            EventHandler<PointChangedEventArgs> handler = PointChanged;

            if (null != handler)
            {
                handler(this, new PointChangedEventArgs(index));
            }
        }

        #endregion // public methods

        #region inner types

        /// <summary>
        /// Carries only the index, so handlers read the new value from Points.
        /// </summary>
        public class PointChangedEventArgs : EventArgs
        {
            private int m_index;

            public PointChangedEventArgs(int index)
            {
                m_index = index;
            }

            public int Index
            {
                get { return m_index; }
            }
        }

        #endregion // inner types
    }
}
