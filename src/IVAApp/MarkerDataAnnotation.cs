/*
 * Draws one marker's label as a filled, coloured box near the top-left corner of the plot area.
 * Boxes are stacked by channel position. Each Render first copies the current state from the
 * marker view model through Update, then measures and draws the text. HitTestOverride reuses the
 * rectangle saved by the last Render. A mouse press or touch start on that rectangle raises
 * Selected. Clone copies a snapshot that later renders never refresh, because the copy has no view
 * model.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using OxyPlot;
using OxyPlot.Annotations;

namespace IVAApp
{
	public class MarkerDataAnnotation : Annotation  // NOTE: DataPointAnnotation doesn't seem to work (Mono 4.0.4)
	{
		/// <summary>
		/// Can be null, as it is for clones. Update then leaves the copied fields unchanged, so
		/// Color and ChPos set from outside are kept.
		/// </summary>
		MarkerViewModel m_viewModel;
		/// <summary>
		/// Set by Render and read by HitTestOverride. Until the first render, both hold default
		/// values.
		/// </summary>
		ScreenPoint m_position;
		OxySize m_size;

		bool m_isSelected;
		int m_color;
		string m_text;
		int m_chPos;
		double m_relX, m_relY;
		bool m_isValid;

		public event EventHandler Selected;

		public MarkerDataAnnotation(MarkerViewModel viewModel)
		{
			m_viewModel = viewModel;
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

		public int ChPos
		{
			get { return m_chPos; }
			set { m_chPos = value; }
		}

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public MarkerDataAnnotation Clone()
        {
            // With a null view model, the copy's own Render calls to Update do nothing. The
            // snapshot taken on the next line therefore stays fixed.
            var result = new MarkerDataAnnotation(null);
            result.Update(m_viewModel);
            result.m_isSelected = false;
            return result;
        }

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        private void Update(MarkerViewModel vm)
		{
			if (vm != null) {
				m_isSelected = vm.IsSelected;
				m_color = vm.Color;
				m_text = vm.Text;
				m_chPos = vm.ChPos;
				m_relX = vm.Model.RelX;
				m_relY = vm.Model.RelY;
				m_isValid = vm.Model.IsValid;
			}
		}

		public override void Render(IRenderContext rc)
		{
			Update(m_viewModel);

			String s;
			if (m_isValid) {
				// The relative coordinates are shown to two decimals, for example "M1 0.25, 1.50".
				s = String.Format("{0} {1:0.00}, {2:0.00}", m_text, m_relX, m_relY);
			} else {
				s = String.Format("{0} ---", m_text);
			}
			if (m_isSelected) {
				s += " ◀";
			}
			m_size = rc.MeasureText(s, ActualFont, ActualFontSize, ActualFontWeight);
			// Adds 4 pixels to the width and height. The text is centred, so this leaves a 2-pixel
			// margin on each side.
			m_size = new OxySize(m_size.Width + 4, m_size.Height + 4);
			// ChPos is 1-based, with one box height per row. For example, ChPos 1 sits 10 px below
			// the plot top, and ChPos 3 with a 20 px box sits 50 px below it.
			m_position = new ScreenPoint(PlotModel.PlotArea.Left + 10, PlotModel.PlotArea.Top + 10 + m_size.Height * (m_chPos - 1));
			// m_color is used as an index into the plot's default colour list.
			rc.FillRectangle(new OxyRect(m_position, new OxySize(m_size.Width, m_size.Height)), PlotModel.DefaultColors[m_color], EdgeRenderingMode);
			rc.DrawMathText(m_position + new ScreenVector(m_size.Width / 2, m_size.Height / 2), s, OxyColors.Black, ActualFont, ActualFontSize, ActualFontWeight, 0, HorizontalAlignment.Center, VerticalAlignment.Middle);
		}

		protected override HitTestResult HitTestOverride(HitTestArguments args)
		{
			var r = new OxyRect(m_position, m_size);
			if (r.Contains(args.Point)) {
				return new HitTestResult(this, args.Point);
			}

			return null;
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
