using System;

using Mirotix.Platform;
using Range = Mirotix.Platform.Range;

namespace Mirotix.Shared.Report.Version1.Plotting
{
    /// <summary>
    /// Represents axis of a plot. Once given to a Plot object, this object is considered immutable
    /// unless the Plot object causes it to change.
    /// </summary>
    public class XAxis
    {
        #region private members

        private string m_name;
        private string m_units;
        /// <summary>
        /// Stays 0 to 10 until Range is set, so an axis without data still has a range.
        /// </summary>
        private Range m_range = new Range(0, 10); // default range is some faux range of 10 values (undefined)

        #endregion // private members

        #region constructor

        public XAxis(string name, string units)
        {
            m_name = name;
            m_units = units;
        }

        #endregion // constructor

        #region properties

        public string Name
        {
            get { return m_name; }
        }

        public string Units
        {
            get { return m_units; }
            set { m_units = value; }
        }

        /// <summary>
        /// Returns the visible range along the bound axis. This range is always defined regardless
        /// of whether or not any traces are added.
        /// </summary>
        /// <value>The range.</value>
        public Range Range
        {
            get { return m_range; }
            // No event is raised, so a plot using this axis is not told of the change.
            set
            {
                m_range = value;
            }
        }

        #endregion // properties
    }
}
