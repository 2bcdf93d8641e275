// Stands in for OxyPlot.Wpf's PlotView (OxyPlot.Wpf is not served here): a WPF element that shows its
// Model as an image, rendered with OxyPlot.SkiaSharp at the element's own size on each InvalidatePlot
// and size change. It has no tracker, zoom, pan or mouse handling.
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OxyPlot.SkiaSharp;

namespace OxyPlot.Wpf
{
    public class PlotView : Decorator, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        private readonly Image m_image = new Image { Stretch = Stretch.Fill };
        // The attached model, kept apart from the dependency property so other threads can read it.
        private volatile PlotModel m_model;
        private int m_renderQueued;

        public PlotView()
        {
            Child = m_image;
            SizeChanged += (sender, e) => InvalidatePlot(false);
        }

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public PlotModel ActualModel
        {
            get { return m_model; }
        }

        OxyPlot.Model IView.ActualModel
        {
            get { return m_model; }
        }

        public IController ActualController
        {
            get { return null; }
        }

        public OxyRect ClientArea
        {
            get { return new OxyRect(0, 0, RenderSize.Width, RenderSize.Height); }
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            if (e.OldValue != null)
                ((IPlotModel)e.OldValue).AttachPlotView(null);
            if (e.NewValue != null)
                ((IPlotModel)e.NewValue).AttachPlotView(view);
            view.m_model = (PlotModel)e.NewValue;
            view.InvalidatePlot(true);
        }

        /// <summary>
        /// Renders the model again on the element's thread; calls from any thread made before that
        /// render starts share it. The exporter updates the model's data each time, whatever updateData.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            if (Interlocked.Exchange(ref m_renderQueued, 1) == 0)
                Dispatcher.BeginInvoke(new Action(Render));
        }

        private void Render()
        {
            Interlocked.Exchange(ref m_renderQueued, 0);
            PlotModel model = m_model;
            double scale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            int width = (int)(ActualWidth * scale);
            int height = (int)(ActualHeight * scale);
            if (model == null || width <= 0 || height <= 0)
            {
                m_image.Source = null;
                return;
            }

            var png = new MemoryStream();
            lock (model.SyncRoot)
            {
                new PngExporter { Width = width, Height = height, Dpi = (float)(96 * scale) }.Export(model, png);
            }
            png.Position = 0;
            m_image.Source = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }

        public void HideTracker()
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void SetClipboardText(string text)
        {
        }
    }
}
