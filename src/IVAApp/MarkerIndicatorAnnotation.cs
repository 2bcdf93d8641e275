/*
 * Draws a marker as a small outlined shape whose tip rests on the marker's data point, with the
 * marker's text above it. Each Render refreshes position, axes, colour and visibility from the
 * view model through Update. It skips drawing when the marker is hidden or invalid. Otherwise it
 * scales the outline by Size and draws both the shape and the text clipped to the plot area.
 * Clicks or touches raise Selected. As in the data label, a clone holds a fixed snapshot.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;

namespace IVAApp
{
	public class MarkerIndicatorAnnotation : PointAnnotation
	{
		MarkerViewModel m_viewModel;
		bool m_isVisible;
		bool m_isSelected;
		int m_color;
		string m_text;
		const double MinimumSegmentLength = 4;

		public event EventHandler Selected;

		// NOTE: This class is mostly a hack around OxyPlot PointAnnotation's inflexiblity with outlines for custom clipping

		public MarkerIndicatorAnnotation(MarkerViewModel viewModel)
		{
			m_viewModel = viewModel;

			// Offsets are in units of Size, with y negative upward. The tip is at (0,0), and a
			// one-unit-wide box runs from -0.5 to -1.5 above it. With Size 10, the shape is 10 px
			// wide and 15 px tall above the point.
			CustomOutline = new[] {
				new ScreenPoint(0, 0),
				new ScreenPoint(-0.5, -0.5), new ScreenPoint(-0.5, -1.5), new ScreenPoint(0.5, -1.5), new ScreenPoint(0.5, -0.5),
				new ScreenPoint(0, 0)
			};

			Shape = MarkerType.Custom;  // need this for hit testing to work
			Size = 10;
			StrokeThickness = 1;

			MouseDown += (s, e) => { FireSelected(); };
			TouchStarted += (s, e) => { FireSelected(); };
		}

		public TraceModel TraceModel
		{
			get { return m_viewModel == null ? null : m_viewModel.Trace.Model; }
		}

		public int Color
		{
			get { return m_color; }
			set { m_color = value; }
		}

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public MarkerIndicatorAnnotation Clone()
        {
            var result = new MarkerIndicatorAnnotation(null);
            result.Update(m_viewModel);
            result.m_isSelected = false;
            return result;
        }

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        private void Update(MarkerViewModel vm)
		{
			if (vm != null) {
				// A marker counts as visible only when the model is both visible and valid.
				m_isVisible = vm.Model.IsVisible && vm.Model.IsValid;
				m_isSelected = vm.IsSelected;
				m_color = vm.Color;
				m_text = vm.Text;
				XAxisKey = vm.Trace.Model.XAxis.ToString();
				YAxisKey = vm.Trace.Model.YAxisKey;
				X = vm.Model.X;					// these take care of set the Position field
				Y = vm.Model.Y;
			}
		}

		public override void Render(IRenderContext rc)
		{
			Update(m_viewModel);

			if (!m_isVisible) {
				return;
			}
			EnsureAxes();

			Stroke = PlotModel.DefaultColors[m_color];
			if (m_isSelected) {
				// The fill uses the stroke colour at alpha 205 when the marker is selected, and at
				// alpha 50 otherwise.
				Fill = OxyColor.FromAColor(205, Stroke);
			} else {
				Fill = OxyColor.FromAColor(50, Stroke);
			}
			ScreenPoint p = Transform(new DataPoint(X, Y));
			var points = CustomOutline.Select(o => new ScreenPoint(p.X + o.X * Size, p.Y + o.Y * Size)).ToList();
			// Clipping is pushed before the polygon and popped only after the text. This keeps
			// both inside the plot area.
			rc.PushClip(PlotModel.PlotArea);
			// The threshold is the squared minimum segment length, here 16.
			rc.DrawReducedPolygon(points, MinimumSegmentLength * MinimumSegmentLength, Fill, Stroke, StrokeThickness, EdgeRenderingMode, LineStyle.Solid, LineJoin.Miter);

			var extents = rc.MeasureText(m_text, ActualFont, ActualFontSize, ActualFontWeight);
			// The text is raised above the top of the outline, at 1.5 × Size, by its own height.
			// For example, with Size 10 and 12 px text, it sits 27 px above the point.
			var textPos = Transform(new DataPoint(X, Y)) + new ScreenVector(0, -(1.5 * Size + extents.Height));
			rc.DrawMathText(textPos, m_text, Stroke, ActualFont, ActualFontSize, ActualFontWeight, 0, TextHorizontalAlignment, TextVerticalAlignment);
			rc.PopClip();
		}
		void FireSelected()
		{
			var e = Selected;
			if (e != null) {
				e(this, EventArgs.Empty);
			}
		}
	}
}
