/*
 * Draws a text label on a filled rectangle near the top right corner of a plot's area. YPos moves
 * the label down in steps of its own height. The PlotModel passed to the constructor supplies
 * PlotArea at render time.
 */
namespace IVAApp
{
    using OxyPlot;
    using OxyPlot.Annotations;

    public class LimitDataAnnotation : Annotation
    {
        private PlotModel m_plotModel;

        public LimitDataAnnotation(PlotModel plotModel)
        {
            this.m_plotModel = plotModel;
        }

        public string Text { get; set; }

        public OxyColor Color { get; set; }

        public double YPos { get; set; }

        /// <summary>
        /// Copies Text, Color and YPos but binds the copy to the given plot, so it is placed
        /// against that plot's area.
        /// </summary>
        public LimitDataAnnotation Clone(PlotModel plotModel)
        {
            return new LimitDataAnnotation(plotModel) { Text = this.Text, Color = this.Color, YPos = this.YPos };
        }

        public override void Render(IRenderContext rc)
        {
            // measure size
            var size = rc.MeasureText(this.Text, this.ActualFont, this.ActualFontSize, this.ActualFontWeight);
            // Adds 4 units of padding in each dimension, 2 on each side of the text.
            size = new OxySize(size.Width + 4, size.Height + 4);

            // position is as screen center of plot area
            var fp = new ScreenPoint(this.m_plotModel.PlotArea.Right - 10 - size.Width, this.m_plotModel.PlotArea.Top + 10 + (size.Height * this.YPos));

            // draw rectangle
            rc.FillRectangle(new OxyRect(fp, new OxySize(size.Width, size.Height)), this.Color, this.EdgeRenderingMode);

            // draw text
            rc.DrawMathText(fp + new ScreenVector(size.Width / 2, size.Height / 2), this.Text, OxyColors.Black, this.ActualFont, this.ActualFontSize, this.ActualFontWeight, 0, HorizontalAlignment.Center, VerticalAlignment.Middle);
        }
    }
}
