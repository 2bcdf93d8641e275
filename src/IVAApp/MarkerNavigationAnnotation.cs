/*
 * Marks the selected marker on a navigation plot with a vertical dark-gray line at its X, plus a
 * horizontal threshold line at its Y when the marker type is LocalMax or LocalMin. Setting Marker
 * subscribes to the marker model's PropertyChanged. An X change moves the line and shows it, which
 * starts a one-shot timer that hides it again after 750 ms. UpdateAnnotations adds or removes both
 * lines under the plot's SyncRoot and then invalidates the plot through the main-thread
 * dispatcher. Dispose detaches the plot, so later updates leave its annotation list alone.
 */
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;

namespace IVAApp
{
    /// <summary>
    /// This class displays an annotation for the marker in the navigation window, for easier marker placement.
    /// </summary>
    public class MarkerNavigationAnnotation : LineAnnotation, IDisposable
    {
        /// <summary>
        /// One-shot timer whose callback runs on a thread-pool thread, so hiding can happen off the
        /// UI thread; this is why UpdateAnnotations locks and dispatches.
        /// </summary>
        Timer m_timer;
        LineAnnotation m_threshold;
        PlotModel m_plot; // window does not own it - invalidate annotation when closed.
        bool m_isVisible;
        MarkerViewModel m_marker;

        public bool IsVisible
        {
            get { return m_isVisible; }

            set
            {
                m_isVisible = value;
                UpdateAnnotations();

                if (m_isVisible && m_timer != null) // timer may not be initialized yet when called during construction
                {
                    // dueTime 750 with an infinite period restarts the countdown on each show, so
                    // a run of X changes keeps the line visible until 750 ms after the last one.
                    m_timer.Change(750, Timeout.Infinite); // hide annotation after 0.75 seconds
                }
            }
        }

        public MarkerViewModel Marker
        {
            get { return m_marker; }
            set
            {
                // Reassigning the same marker neither resubscribes nor refreshes.
                if (m_marker == value)
                {
                    return;
                }

                if (m_marker != null)
                {
                    // Detaches from the previous marker so that its changes no longer move this
                    // line.
                    m_marker.Model.PropertyChanged -= OnMarkerPropertyChanged;
                }

                m_marker = value;

                if (m_marker != null)
                {
                    m_marker.Model.PropertyChanged += OnMarkerPropertyChanged;
                    // A null property name makes every branch of the handler run, copying X and Y
                    // and refreshing both annotations.
                    OnMarkerPropertyChanged(this, new PropertyChangedEventArgs(null));
                }
            }
        }

        /// <summary>
        /// For NavigationWindow
        /// </summary>
        public MarkerNavigationAnnotation(PlotModel plot)
        {
            m_plot = plot;

            // Created with an infinite due time so it never fires until IsVisible is first set to
            // true.
            m_timer = new Timer(s =>
            {
                IsVisible = false;
            }, null, Timeout.Infinite, Timeout.Infinite);

            Type = LineAnnotationType.Vertical;

            StrokeThickness = 1;
            Color = OxyColors.DarkGray;
            ClipByYAxis = false; // allow vertical line to extend through whole plot

            // The threshold line is a separate annotation that this object adds to and removes
            // from the plot together with itself.
            m_threshold = new LineAnnotation() { Type = LineAnnotationType.Horizontal, StrokeThickness = 1, Color = OxyColors.DarkGray };
        }

        private void UpdateAnnotations()
        {
            if (m_plot != null)
            {
                // Both the timer thread and property-change callbacks modify the annotation list,
                // and the lock on SyncRoot keeps them apart from each other and from rendering.
                lock (m_plot.SyncRoot)
                {
                    // Every add and remove is guarded by Contains, so neither line can be added to
                    // the plot twice.
                    if (Marker == null || !m_isVisible) // remove annotation
                    {
                        if (m_plot.Annotations.Contains(this))
                        {
                            m_plot.Annotations.Remove(this);
                        }

                        if (m_plot.Annotations.Contains(m_threshold))
                        {
                            m_plot.Annotations.Remove(m_threshold);
                        }
                    }
                    else // update or add annotation
                    {
                        if (!m_plot.Annotations.Contains(this))
                        {
                            m_plot.Annotations.Add(this);
                        }

                        if (Marker.Model.Type == Mirotix.Platform.Plots.MarkerType.LocalMax ||
                            Marker.Model.Type == Mirotix.Platform.Plots.MarkerType.LocalMin)
                        {
                            if (!m_plot.Annotations.Contains(m_threshold))
                            {
                                m_plot.Annotations.Add(m_threshold);
                            }
                        }
                        else
                        {
                            if (m_plot.Annotations.Contains(m_threshold))
                            {
                                m_plot.Annotations.Remove(m_threshold);
                            }
                        }
                    }
                }
            }

            // Dispatched even when m_plot is null; the check is repeated inside because Dispose
            // may clear m_plot before the callback runs.
            AppResources.MainThreadDispatcher.Invoke(
                () =>
                {
                    if (m_plot != null)
                    {
                        m_plot.InvalidatePlot(false);
                    }
                });
        }

        void OnMarkerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // only execute on x value or on property changed (first call)
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "XValue")
            {
                // Only an X change shows the line and restarts the hide timer; a Y change just
                // moves the threshold.
                X = Marker.Model.XValue;
                IsVisible = true;
            }

            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "YValue")
            {
                m_threshold.Y = Marker.Model.YValue;
            }

            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Type")
            {
                // A type change adds or removes the threshold line according to the
                // LocalMax/LocalMin check.
                UpdateAnnotations();
            }
        }

        public void Dispose()
        {
            // Dispose detaches the plot, and after that the annotation list is no longer
            // changed. The timer is released and the marker subscription is removed.
            m_plot = null;
            m_timer.Dispose();
            if (m_marker != null)
            {
                m_marker.Model.PropertyChanged -= OnMarkerPropertyChanged;
            }
        }
    }
}
