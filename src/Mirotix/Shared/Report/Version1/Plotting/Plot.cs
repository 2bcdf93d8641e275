using System;
using System.Collections.Generic;

using Mirotix.Platform;

namespace Mirotix.Shared.Report.Version1.Plotting
{
    /// <summary>
    /// Represents a plot with multiple axis and traces
    /// </summary>
    public class Plot
    {
        private string m_name;
        private XAxis m_xAxis; // bottom x axis
        private YAxis m_leftYAxis; // left y axis
        private YAxis m_rightYAxis; // right y axis
        /// <summary>
        /// The plot subscribes to each item it holds, and Clear removes those subscriptions.
        /// </summary>
        private List<LegendItem> m_legendItems = new List<LegendItem>(); // items in the legend

        public Plot(string name, XAxis xAxis, YAxis leftYAxis, YAxis rightYAxis)
        {
            m_name = name;
            m_xAxis = xAxis;
            m_leftYAxis = leftYAxis;
            m_rightYAxis = rightYAxis;            
        }

        #region properties

        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Returns the bottom x axis.
        /// </summary>
        /// <value>The plot's x axis.</value>
        public XAxis XAxis
        {
            get { return m_xAxis; }
        }

        public YAxis LeftYAxis
        {
            get { return m_leftYAxis; }
        }

        public YAxis RightYAxis
        {
            get { return m_rightYAxis; }
        }

        #endregion // properties

        #region legend items

        public LegendItem GetLegendItem(int index)
        {
            // Throws ArgumentOutOfRangeException for an index outside the items added.
            return m_legendItems[index];
        }

        /// <summary>
        /// An item added twice is listed twice and subscribed twice.
        /// </summary>
        public void AddLegendItem(LegendItem legendItem)
        {
            m_legendItems.Add(legendItem);
            legendItem.Changed += new EventHandler(OnLegendItemChanged);
        }

        private void OnLegendItemChanged(Object sender, EventArgs e)
        {

        }

        #endregion // legend items

        #region methods

        /// <summary>
        /// Clears all internal collections so that any disposable objects can be garbage collected.
        /// </summary>
        public void Clear()
        {
            // Axes may be shared with other plots, so clearing them here also empties them there.
            // The X axis holds no collections and is left as is.
            if(null != m_leftYAxis)
            {
                m_leftYAxis.Clear();
            }

            if(null != m_rightYAxis)
            {
                m_rightYAxis.Clear();
            }

            foreach(LegendItem item in m_legendItems)
            {
                item.Changed -= OnLegendItemChanged;
            }

            m_legendItems.Clear();
        }

        #endregion // methods
    }
}
