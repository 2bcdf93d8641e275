/*
 * Turns a Plot's trace data into CSV text. WriteCSV walks the left axis traces and then, when a
 * right axis exists, its traces, writing one block per trace.
 */
using System;
using System.Linq;
using System.Globalization;

using System.Text;

using Mirotix.Platform;

namespace Mirotix.Shared.Report.Version1.Plotting
{
    public class PlottingUtilities
    {
        /// <summary>
        /// Writes the points of every non-empty trace on the left and right y axis of the plot
        /// as comma separated text and returns it.
        /// </summary>
        public static string WriteCSV(Plot plot)
        {
            StringBuilder csvString = new StringBuilder();
            
            foreach (Trace trace in plot.LeftYAxis.Traces)
            {
                if (trace.Points.Count > 0)
                {
                    // Each block starts with the trace name and a header line of x-axis and y-axis
                    // names, then one line per point. Blocks follow each other without blank
                    // lines, and lines end in "\n" only.
                    csvString.Append(String.Format("{0}\n{1},{2}\n", trace.Name, plot.XAxis.Name, plot.LeftYAxis.Name));

                    foreach (PointD point in trace.Points)
                    {
                        // Invariant culture and two decimals keep the dot separator whatever the
                        // locale, so the point (2, -103.456) is written "2.00,-103.46".
                        csvString.Append(String.Format(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00}\n", point.X, point.Y));
                    }
                }
            }

            // LeftYAxis has no null check, so it must be set; the right axis is optional.
            if (plot.RightYAxis != null)
            foreach (Trace trace in plot.RightYAxis.Traces)
            {
                if (trace.Points.Count > 0)
                {
                    csvString.Append(String.Format("{0}\n{1},{2}\n", trace.Name, plot.XAxis.Name, plot.RightYAxis.Name));

                    foreach (PointD point in trace.Points)
                    {
                        csvString.Append(String.Format(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00}\n", point.X, point.Y));
                    }
                }
            }

            return csvString.ToString();
        }
    }
}
