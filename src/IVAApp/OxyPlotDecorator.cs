/*
 * Keeps OxyPlot annotations in step with limit results while those results and their definitions
 * change. Binding a LimitResult picks a builder by the definition's limit type; the builder
 * creates shaded rectangles, lines and a text label, plus closures over them that are subscribed
 * to the definition's and the result's PropertyChanged events. Each closure recomputes geometry,
 * label text or colours and then asks for a redraw on the main-thread dispatcher. The
 * LimitDecorations dictionary is the shared state that the axis-key setters, RedrawDecorations,
 * GetAllAnnotations, unbinding and Dispose all walk. All text labels share one stacker that
 * assigns them vertical slots in bind order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using OxyAnnotation = OxyPlot.Annotations.Annotation;
using OxyRectangleAnnotation = OxyPlot.Annotations.RectangleAnnotation;
using OxyPlotModel = OxyPlot.PlotModel;
using OxyColor = OxyPlot.OxyColor;
using OxyColors = OxyPlot.OxyColors;
using OxyLineAnnotation = OxyPlot.Annotations.LineAnnotation;
using OxyAnnotationLayer = OxyPlot.Annotations.AnnotationLayer;
using OxyLineAnnotationType = OxyPlot.Annotations.LineAnnotationType;
using OxyLineStyle = OxyPlot.LineStyle;

namespace IVAApp
{
  /// <summary>
  /// Utility class that encapsulates logic for adding decorations to OxyPlot plots.
  /// </summary>
  public class OxyPlotDecorator : IDisposable
  {
    #region Private data

    /// <summary>
    /// Everything created for one bound limit result: its annotations and the exact handler
    /// delegates subscribed for it. UnbindLimitResult needs these same delegate instances to
    /// unsubscribe them.
    /// </summary>
    private class Decoration
    {
      public OxyAnnotation[] Annotations { get; set; }
      public PropertyChangedEventHandler LimitChangeHandler { get; set; }
      public PropertyChangedEventHandler ResultChangeHandler { get; set; }
      public PropertyChangedEventHandler TypeChangeHandler { get; set; }

      /// <summary>
      /// Points every annotation at the named axes and adds it to the plot. Text labels
      /// (LimitDataAnnotation) are drawn above the data series. All other annotations are drawn
      /// below it, which replaces the AboveSeries layer the builders gave to rectangles and lines.
      /// </summary>
      public void BindToPlotModel(OxyPlotModel plot, string xAxisKey, string yAxisKey)
      {
        foreach (var anno in this.Annotations)
        {
          anno.XAxisKey = xAxisKey;
          anno.YAxisKey = yAxisKey;
          anno.Layer = anno is LimitDataAnnotation ? OxyAnnotationLayer.AboveSeries : OxyAnnotationLayer.BelowSeries;
          plot.Annotations.Add(anno);
        }
      }

      /// <summary>
      /// Removes the same annotation instances that BindToPlotModel added, so it must be given the
      /// plot they were bound to.
      /// </summary>
      public void UnbindFromPlotModel(OxyPlotModel plot)
      {
        foreach (var anno in this.Annotations)
          plot.Annotations.Remove(anno);
      }
    }

    /// <summary>
    /// Stacks annotations on top of each other
    /// </summary>
    private class AnnotationStacker : ObservableCollection<LimitDataAnnotation>
    {
      /// <summary>
      /// After any add or remove, every label's YPos is renumbered 0, 1, 2… in list order, so the
      /// stack never has gaps. For example, removing the middle label of three moves the last one
      /// from YPos 2 to YPos 1.
      /// </summary>
      protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
      {
        base.OnCollectionChanged(e);
        for (int i = 0; i < this.Items.Count; i++)
          this.Items[i].YPos = (double)i;
      }
    }

    /// <summary>
    /// Maps limit results to their decorations.
    /// </summary>
    private Dictionary<LimitResult, Decoration> LimitDecorations { get; set; }

    /// <summary>
    /// The solid pair colours the label text. The transparent pair keeps the same colours at alpha
    /// 50 of 255 and fills the shaded regions, so the data stays visible under them.
    /// </summary>
    private OxyColor m_passColorSolid = OxyColor.FromUInt32(0xFF6CB042);
    private OxyColor m_failColorSolid = OxyColor.FromUInt32(0xFFCC0000);
    private OxyColor m_passColorTransparent = OxyColor.FromAColor(50, OxyColor.FromUInt32(0xFF6CB042));
    private OxyColor m_failColorTransparent = OxyColor.FromAColor(50, OxyColor.FromUInt32(0xFFCC0000));
    /// <summary>
    /// Holds every live text label in the order it was bound; that order decides each label's
    /// vertical slot.
    /// </summary>
    private AnnotationStacker m_limitListStacker;
    /// <summary>
    /// Backing fields for the axis keys. BindToPlotModel stamps them on newly bound annotations,
    /// and the property setters push changes to those already bound.
    /// </summary>
    private string m_xAxisKey;
    private string m_yAxisKey;

    #endregion

    #region Constructor(s)

    /// <summary>
    /// The dictionary is created before the axis keys are assigned, because the key setters walk
    /// LimitDecorations. DecimalPrecision 5 and NumberFormat "0.00000" are set to agree, but they
    /// are independent properties and changing one does not update the other.
    /// </summary>
    public OxyPlotDecorator(OxyPlotModel plotModel, string xAxisKey, string yAxisKey)
    {
      PlotModel = plotModel;
      LimitDecorations = new Dictionary<LimitResult, Decoration>();
      m_limitListStacker = new AnnotationStacker();
      XAxisKey = xAxisKey;
      YAxisKey = yAxisKey;
      XDisplayUnit = Unit.kHz;
      YDisplayUnit = Unit.dB;
      DecimalPrecision = 5;
      NumberFormat = "0.00000";
    }

    /// <summary>
    /// The keys are copied to a list before the loop because UnbindLimitResult removes entries from
    /// LimitDecorations, which would break a live enumeration of the dictionary.
    /// </summary>
    public void Dispose()
    {
      // Every bound limit result is unbound first, then the plot reference is dropped. Later
      // redraw requests then become no-ops in InvalidatePlot.
      foreach (var limitResult in LimitDecorations.Keys.ToList())
        UnbindLimitResult(limitResult);
      PlotModel = null;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Every redraw request goes through the main-thread dispatcher. PlotModel is read inside the
    /// delegate, so a request that runs after Dispose finds null and does nothing. updateData:
    /// false asks only for a re-render, not for the series data to be refreshed.
    /// </summary>
    private void InvalidatePlot()
    {
      AppResources.MainThreadDispatcher.Invoke(new Action(() =>
      {
        if (PlotModel != null)
          PlotModel.InvalidatePlot(updateData: false);
      }));
    }

    #endregion

    #region Public properties

    /// <summary>
    /// Gets the plot model to which this decorator applies.
    /// </summary>
    public OxyPlotModel PlotModel { get; private set; }

    /// <summary>
    /// Gets or sets the key of the horizontal axis to use.
    /// </summary>
    public string XAxisKey
    {
      get { return m_xAxisKey; }
      set
      {
        // The stored key reaches decorations bound later, and the loop rewrites it on those
        // already bound. No redraw is requested here.
        m_xAxisKey = value;
        foreach (var decoration in this.LimitDecorations.Values)
          foreach (var anno in decoration.Annotations)
            anno.XAxisKey = value;
      }
    }

    /// <summary>
    /// Gets or sets the unit in which horizontal values are displayed.
    /// </summary>
    public Unit XDisplayUnit { get; set; }

    /// <summary>
    /// Gets or sets the key of the vertical axis to use.
    /// </summary>
    public string YAxisKey
    {
      get { return m_yAxisKey; }
      set
      {
        // Same as XAxisKey: stored for later binds and pushed to every bound annotation, with no
        // redraw.
        m_yAxisKey = value;
        foreach (var decoration in this.LimitDecorations.Values)
          foreach (var anno in decoration.Annotations)
            anno.YAxisKey = value;
      }
    }

    /// <summary>
    /// Gets or sets the unit in which vertical values are displayed.
    /// </summary>
    public Unit YDisplayUnit { get; set; }

    #endregion

    #region Public methods

    /// <summary>
    /// Tells the decorator to redraw all decorations.
    /// </summary>
    public void RedrawDecorations()
    {
      // Replays X1, Y1 and Ripple into each limit handler so geometry is recomputed with the
      // current display units and power setpoints. Each handler ignores names it has no case for:
      // Maximum, Minimum and Tolerance react to X1 and Y1, and Ripple reacts to X1 and Ripple.
      // Label text is not rebuilt, because no Label event is sent.
      foreach (var dec in this.LimitDecorations.Values)
      {
        dec.LimitChangeHandler(null, new PropertyChangedEventArgs("X1"));
        dec.LimitChangeHandler(null, new PropertyChangedEventArgs("Y1"));
        dec.LimitChangeHandler(null, new PropertyChangedEventArgs("Ripple"));
      }
    }

    /// <summary>
    /// Gets or sets the setpoint #1 to use for converting int Unit.dB to Unit.dBm.
    /// </summary>
    public double? PowerSetpoint1_dBm { get; set; }

    /// <summary>
    /// Gets or sets the setpoint #2 to use for converting int Unit.dB to Unit.dBm.
    /// </summary>
    public double? PowerSetpoint2_dBm { get; set; }

    /// <summary>
    /// The number of decimal places to show on annotations.
    /// </summary>
    public uint DecimalPrecision { get; set; }

    /// <summary>
    /// .NET custom numeric format applied to label values after Round. For example, 3.1234567 with
    /// 5 decimals becomes 3.12346 and is shown as "3.12346".
    /// </summary>
    public string NumberFormat { get; set; }

    /// <summary>
    /// Uses Math.Round's default banker's rounding, so at 0 decimals 2.5 becomes 2. Math.Round
    /// throws ArgumentOutOfRangeException when the digit count is above 15.
    /// </summary>
    protected double Round(double value)
    {
      return Math.Round(value, (int)this.DecimalPrecision);
    }

    [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "How else to return a collection of annotations...if you have a better idea, please speak up.")]
    public ReadOnlyCollection<OxyAnnotation> GetAllAnnotations()
    {
      // Flattens every decoration's annotations into a new list, so later binds or unbinds do not
      // change the returned collection. Order follows dictionary enumeration, then each
      // decoration's array order.
      return new ReadOnlyCollection<OxyAnnotation>(this.LimitDecorations.Values.SelectMany(dec => dec.Annotations).ToList());
    }

    /// <summary>
    /// Binds a limit result such that it can properly render decorations.
    /// </summary>
    /// <param name="limitResult">The limit result to bind.</param>
    public void BindLimitResult(LimitResult limitResult)
    {
      // Binding a result that is already bound is a no-op, and its existing decoration stays as it
      // is.
      if (LimitDecorations.ContainsKey(limitResult))
        return;

      Decoration dec = null;

      // The builder already subscribes its handlers and stacks its label before returning. An
      // unknown type throws in the default branch before any builder runs, so nothing is left
      // half-bound.
      switch (limitResult.Definition.Type)
      {
        case LimitType.Maximum: dec = BindMaximum(limitResult); break;
        case LimitType.Minimum: dec = BindMinimum(limitResult); break;
        case LimitType.Tolerance: dec = BindTolerance(limitResult); break;
        case LimitType.Ripple: dec = BindRipple(limitResult); break;
        default: throw new InvalidEnumArgumentException("limitResult.Definition.Type", (int)limitResult.Definition.Type, typeof(LimitType));
      }

      // When the definition's Type changes, the decoration is torn down and rebuilt by the builder
      // for the new type. UnbindLimitResult removes this very handler first, so the rebuild
      // subscribes a fresh one instead of stacking duplicates.
      PropertyChangedEventHandler typeChangeHandler = (s, e) =>
      {
        if (e.PropertyName == "Type")
        {
          UnbindLimitResult(limitResult);
          BindLimitResult(limitResult);
        }
      };

      limitResult.Definition.PropertyChanged += typeChangeHandler;
      dec.TypeChangeHandler = typeChangeHandler;

      // Annotations go onto the plot before the decoration is recorded. The redraw comes last so
      // the plot renders the finished state.
      dec.BindToPlotModel(PlotModel, XAxisKey, YAxisKey);
      LimitDecorations.Add(limitResult, dec);
      InvalidatePlot();
    }

    /// <summary>
    /// Unbinds a previously bound limit result.
    /// </summary>
    /// <param name="limitResult">The limit result to unbind.</param>
    public void UnbindLimitResult(LimitResult limitResult)
    {
      // Unbinding a result that was never bound, or was already unbound, does nothing.
      if (!LimitDecorations.ContainsKey(limitResult))
        return;

      Decoration dec = LimitDecorations[limitResult];
      // Detaches all three saved delegates: the result handler from the result, and the limit and
      // type handlers from the definition.
      limitResult.PropertyChanged -= dec.ResultChangeHandler;
      limitResult.Definition.PropertyChanged -= dec.LimitChangeHandler;
      limitResult.Definition.PropertyChanged -= dec.TypeChangeHandler;

      dec.UnbindFromPlotModel(PlotModel);
      // Only the text label is in the stacker. Other annotations cast to null, and Remove(null)
      // finds nothing and returns false. Removing a label re-stacks the remaining ones.
      foreach (var anno in dec.Annotations)
        m_limitListStacker.Remove(anno as LimitDataAnnotation);

      LimitDecorations.Remove(limitResult);
      InvalidatePlot();
    }

    /// <summary>
    /// Builds the decoration for an upper limit: one rectangle shading everything above Y1 across
    /// the limit's X span, plus a label showing the measured maximum. The geometry is updated only
    /// while the result is valid; when the result is invalid the old geometry stays but its fill
    /// turns transparent.
    /// </summary>
    private Decoration BindMaximum(LimitResult limitResult)
    {
      var limit = limitResult.Definition;

      // Produces one of three texts: invalid, no maximum yet ("---"), or the value. For example,
      // label "Gain" with maximum Y 12.3456789 and the default format gives "Gain: ↑ 12.34568".
      Func<string> GetInfoText = () =>
      {
        if (!limitResult.IsValid)
          return string.Format("{0} [INVALID]", limit.Label);
        if (!limitResult.Maximum.HasValue)
          return string.Format("{0}: ↑ ---", limit.Label);
        return string.Format("{0}: ↑ {1:" + NumberFormat + "}", limit.Label, Round(limitResult.Maximum.Value.Y));
      };

      var upperShadedRegion = new OxyRectangleAnnotation
      {
        Stroke = OxyColors.Transparent,
        StrokeThickness = 0,
        Layer = OxyAnnotationLayer.AboveSeries,
      };

      var textLabel = new LimitDataAnnotation(PlotModel);
      m_limitListStacker.Add(textLabel);

      // Reacts to definition changes. Label rebuilds the text; X1, X2 and XUnit share one branch;
      // Y1 and YUnit share another. That is why priming with just X1 and Y1 covers every geometry
      // input.
      PropertyChangedEventHandler limitChangedHandler = (s, e) =>
      {
        switch (e.PropertyName)
        {
          case "Label":
            textLabel.Text = GetInfoText();
            InvalidatePlot();
            break;

          case "X1":
          case "X2":
          case "XUnit":
            if (limitResult.IsValid)
            {
              // X1 and X2 may be given in either order, so Min and Max order them before each is
              // converted from the limit's unit to the display unit. For example, X1=5 and X2=1 in
              // the same unit give MinimumX 1 and MaximumX 5.
              double minX = UnitExtensions.Convert(XDisplayUnit, Math.Min(limit.X1, limit.X2), limit.XUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              double maxX = UnitExtensions.Convert(XDisplayUnit, Math.Max(limit.X1, limit.X2), limit.XUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              // Infinite ends are replaced by the largest finite doubles, so the rectangle keeps
              // finite bounds and still reaches the plot edge.
              upperShadedRegion.MinimumX = double.IsNegativeInfinity(minX) ? double.MinValue : minX;
              upperShadedRegion.MaximumX = double.IsPositiveInfinity(maxX) ? double.MaxValue : maxX;
              InvalidatePlot();
            }
            break;

          case "Y1":
          case "YUnit":
            if (limitResult.IsValid)
            {
              upperShadedRegion.MinimumY = UnitExtensions.Convert(YDisplayUnit, limit.Y1, limit.YUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              // The region has no upper bound of its own; it extends from the limit line to the
              // top of any axis range.
              upperShadedRegion.MaximumY = double.MaxValue;
              InvalidatePlot();
            }
            break;
        }
      };

      // Reacts to result changes. IsValid recolours the region, then replays the limit handler so
      // text and geometry catch up. Maximum and IsPassing refresh the text and both colours. A
      // null IsPassing is shown in the fail colours.
      PropertyChangedEventHandler resultChangedHandler = (s, e) =>
      {
        switch (e.PropertyName)
        {
          case "IsValid":
            // For example, a valid result with IsPassing null is filled with the transparent fail
            // colour, and an invalid one gets no visible fill at all.
            upperShadedRegion.Fill = !limitResult.IsValid
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
            limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
            limitChangedHandler(null, new PropertyChangedEventArgs("Y1"));
            break;

          case "Maximum":
          case "IsPassing":
            textLabel.Text = GetInfoText();
            upperShadedRegion.Fill = !limitResult.IsValid
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            textLabel.Color = (limitResult.IsPassing ?? false) ? m_passColorSolid : m_failColorSolid;
            InvalidatePlot();
            break;
        }
      };

      limit.PropertyChanged += limitChangedHandler;
      limitResult.PropertyChanged += resultChangedHandler;

      // Primes the annotations before they are added to the plot: text, X span, Y bound, then fill
      // and label colour. TypeChangeHandler is left unset here and is filled in by
      // BindLimitResult.
      limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
      limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
      limitChangedHandler(null, new PropertyChangedEventArgs("Y1"));
      resultChangedHandler(null, new PropertyChangedEventArgs("Maximum"));
      resultChangedHandler(null, new PropertyChangedEventArgs("IsPassing"));

      // The array order is the order in which BindToPlotModel adds the annotations and
      // GetAllAnnotations returns them.
      return new Decoration
      {
        Annotations = new OxyAnnotation[] { upperShadedRegion, textLabel },
        LimitChangeHandler = limitChangedHandler,
        ResultChangeHandler = resultChangedHandler,
      };
    }

    /// <summary>
    /// Mirror of BindMaximum for a lower limit: one rectangle shading everything below Y1 across
    /// the X span, plus a label showing the measured minimum with a down arrow.
    /// </summary>
    private Decoration BindMinimum(LimitResult limitResult)
    {
      var limit = limitResult.Definition;

      // Same three states as the maximum label, reading Minimum instead. For example, "Loss: ↓
      // ---" is shown while no minimum exists.
      Func<string> GetInfoText = () =>
      {
        if (!limitResult.IsValid)
          return string.Format("{0} [INVALID]", limit.Label);
        if (!limitResult.Minimum.HasValue)
          return string.Format("{0}: ↓ ---", limit.Label);
        return string.Format("{0}: ↓ {1:" + NumberFormat + "}", limit.Label, Round(limitResult.Minimum.Value.Y));
      };

      var lowerShadedRegion = new OxyRectangleAnnotation
      {
        Stroke = OxyColors.Transparent,
        StrokeThickness = 0,
        Layer = OxyAnnotationLayer.AboveSeries,
      };

      var textLabel = new LimitDataAnnotation(PlotModel);
      m_limitListStacker.Add(textLabel);

      PropertyChangedEventHandler limitChangedHandler = (s, e) =>
      {
        switch (e.PropertyName)
        {
          case "Label":
            textLabel.Text = GetInfoText();
            InvalidatePlot();
            break;

          case "X1":
          case "X2":
          case "XUnit":
            if (limitResult.IsValid)
            {
              double minX = UnitExtensions.Convert(XDisplayUnit, Math.Min(limit.X1, limit.X2), limit.XUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              double maxX = UnitExtensions.Convert(XDisplayUnit, Math.Max(limit.X1, limit.X2), limit.XUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              lowerShadedRegion.MinimumX = double.IsNegativeInfinity(minX) ? double.MinValue : minX;
              lowerShadedRegion.MaximumX = double.IsPositiveInfinity(maxX) ? double.MaxValue : maxX;
              InvalidatePlot();
            }
            break;

          case "Y1":
          case "YUnit":
            if (limitResult.IsValid)
            {
              // Open-ended downward: the region runs from the lowest finite double up to the
              // converted limit value.
              lowerShadedRegion.MinimumY = double.MinValue;
              lowerShadedRegion.MaximumY = UnitExtensions.Convert(YDisplayUnit, limit.Y1, limit.YUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              InvalidatePlot();
            }
            break;
        }
      };

      // Same roles as the maximum result handler, keyed on Minimum instead of Maximum.
      PropertyChangedEventHandler resultChangedHandler = (s, e) =>
      {
        switch (e.PropertyName)
        {
          case "IsValid":
            lowerShadedRegion.Fill = !limitResult.IsValid
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
            limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
            limitChangedHandler(null, new PropertyChangedEventArgs("Y1"));
            break;

          case "Minimum":
          case "IsPassing":
            textLabel.Text = GetInfoText();
            lowerShadedRegion.Fill = !limitResult.IsValid
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            textLabel.Color = (limitResult.IsPassing ?? false) ? m_passColorSolid : m_failColorSolid;
            InvalidatePlot();
            break;
        }
      };

      limit.PropertyChanged += limitChangedHandler;
      limitResult.PropertyChanged += resultChangedHandler;

      limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
      limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
      limitChangedHandler(null, new PropertyChangedEventArgs("Y1"));
      resultChangedHandler(null, new PropertyChangedEventArgs("Minimum"));
      resultChangedHandler(null, new PropertyChangedEventArgs("IsPassing"));

      return new Decoration
      {
        Annotations = new OxyAnnotation[] { lowerShadedRegion, textLabel },
        LimitChangeHandler = limitChangedHandler,
        ResultChangeHandler = resultChangedHandler,
      };
    }

    /// <summary>
    /// Builds a tolerance band of Y1 ± |Tolerance|. Two rectangles shade everything above and below
    /// the band across the X span, leaving the band itself clear. The label shows both measured
    /// extremes.
    /// </summary>
    private Decoration BindTolerance(LimitResult limitResult)
    {
      var limit = limitResult.Definition;

      Func<string> GetInfoText = () =>
      {
        if (!limitResult.IsValid)
          return string.Format("{0} [INVALID]", limit.Label);
        // Each extreme falls back to "---" on its own, so a result with only a maximum shows "↑
        // value ↓ ---".
        return string.Format(
          "{0}: ↑ {1} ↓ {2}",
          limit.Label,
          limitResult.Maximum.HasValue ? Round(limitResult.Maximum.Value.Y).ToString(NumberFormat) : "---",
          limitResult.Minimum.HasValue ? Round(limitResult.Minimum.Value.Y).ToString(NumberFormat) : "---");
      };

      var lowerShadedRegion = new OxyRectangleAnnotation
      {
        Stroke = OxyColors.Transparent,
        StrokeThickness = 0,
        Layer = OxyAnnotationLayer.AboveSeries,
      };

      var upperShadedRegion = new OxyRectangleAnnotation
      {
        Stroke = OxyColors.Transparent,
        StrokeThickness = 0,
        Layer = OxyAnnotationLayer.AboveSeries,
      };

      var textLabel = new LimitDataAnnotation(PlotModel);
      m_limitListStacker.Add(textLabel);

      PropertyChangedEventHandler limitChangedHandler = (s, e) =>
      {
        switch (e.PropertyName)
        {
          case "Label":
            textLabel.Text = GetInfoText();
            InvalidatePlot();
            break;

          case "X1":
          case "X2":
          case "XUnit":
            if (limitResult.IsValid)
            {
              double minX = UnitExtensions.Convert(XDisplayUnit, Math.Min(limit.X1, limit.X2), limit.XUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              double maxX = UnitExtensions.Convert(XDisplayUnit, Math.Max(limit.X1, limit.X2), limit.XUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              lowerShadedRegion.MinimumX = double.IsNegativeInfinity(minX) ? double.MinValue : minX;
              lowerShadedRegion.MaximumX = double.IsPositiveInfinity(maxX) ? double.MaxValue : maxX;
              upperShadedRegion.MinimumX = double.IsNegativeInfinity(minX) ? double.MinValue : minX;
              upperShadedRegion.MaximumX = double.IsPositiveInfinity(maxX) ? double.MaxValue : maxX;
              InvalidatePlot();
            }
            break;

          case "Y1":
          case "Y2":
          case "YUnit":
            if (limitResult.IsValid)
            {
              // The sign of Tolerance is ignored. For example, Y1=10 with Tolerance -2 gives maxY
              // 12 and minY 8, so shading starts above 12 and below 8. Y2 only triggers this
              // recomputation; the band is built from Y1 and Tolerance.
              double maxY = UnitExtensions.Convert(YDisplayUnit, limit.Y1 + Math.Abs(limit.Tolerance), limit.YUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              double minY = UnitExtensions.Convert(YDisplayUnit, limit.Y1 - Math.Abs(limit.Tolerance), limit.YUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              // Each rectangle has one fixed outer edge and one inner edge at the band limit, with
              // infinities replaced by finite extremes as on the X axis.
              upperShadedRegion.MaximumY = double.MaxValue;
              upperShadedRegion.MinimumY = double.IsPositiveInfinity(maxY) ? double.MaxValue : maxY;
              lowerShadedRegion.MaximumY = double.IsNegativeInfinity(minY) ? double.MinValue : minY;
              lowerShadedRegion.MinimumY = double.MinValue;
              InvalidatePlot();
            }
            break;
        }
      };

      PropertyChangedEventHandler resultChangedHandler = (s, e) =>
      {
        switch (e.PropertyName)
        {
          // Both rectangles always share the same fill, which is chosen by validity and then pass
          // or fail.
          case "IsValid":
            lowerShadedRegion.Fill = !limitResult.IsValid
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            upperShadedRegion.Fill = !limitResult.IsValid
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
            limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
            limitChangedHandler(null, new PropertyChangedEventArgs("Y1"));
            break;

          case "Maximum":
          case "Minimum":
          case "IsPassing":
            textLabel.Text = GetInfoText();
            lowerShadedRegion.Fill = !limitResult.IsValid
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            upperShadedRegion.Fill = !limitResult.IsValid
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            textLabel.Color = (limitResult.IsPassing ?? false) ? m_passColorSolid : m_failColorSolid;
            InvalidatePlot();
            break;
        }
      };

      limit.PropertyChanged += limitChangedHandler;
      limitResult.PropertyChanged += resultChangedHandler;

      // Priming matches the other builders. The Minimum branch also covers Maximum, so one call
      // sets the text and colours.
      limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
      limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
      limitChangedHandler(null, new PropertyChangedEventArgs("Y1"));
      resultChangedHandler(null, new PropertyChangedEventArgs("Minimum"));
      resultChangedHandler(null, new PropertyChangedEventArgs("IsPassing"));

      return new Decoration
      {
        Annotations = new OxyAnnotation[] { upperShadedRegion, lowerShadedRegion, textLabel },
        LimitChangeHandler = limitChangedHandler,
        ResultChangeHandler = resultChangedHandler,
      };
    }

    /// <summary>
    /// Builds a ripple window: a horizontal band of height |Ripple| placed over the measured data,
    /// with shading above and below it, vertical lines at both X edges and a centre line. All five
    /// shapes take the same colour. The label shows max, min and average.
    /// </summary>
    private Decoration BindRipple(LimitResult limitResult)
    {
      var limit = limitResult.Definition;

      Func<string> GetInfoText = () =>
      {
        if (!limitResult.IsValid)
          return string.Format("{0} [INVALID]", limit.Label);
        // The whole readout depends on Average: without it every field shows "---". When Average
        // is present, Maximum and Minimum are read directly and are relied on to hold values too.
        if (!limitResult.Average.HasValue)
          return string.Format("{0}: ↑ --- ↓ --- Av ---", limit.Label);
        return string.Format("{0}: ↑ {1} ↓ {2} Av {3}", limit.Label, Round(limitResult.Maximum.Value.Y).ToString(NumberFormat), Round(limitResult.Minimum.Value.Y).ToString(NumberFormat), Round(limitResult.Average.Value).ToString(NumberFormat));
      };

      // Both rectangles start transparent and fixed at their outer edge. Only their inner edges
      // move when the window is computed.
      var upperShadedRegion = new OxyRectangleAnnotation
      {
        Stroke = OxyColors.Transparent,
        MaximumY = double.MaxValue,
        Fill = OxyColors.Transparent,
        StrokeThickness = 0,
        Layer = OxyAnnotationLayer.AboveSeries,
      };

      var lowerShadedRegion = new OxyRectangleAnnotation
      {
        Stroke = OxyColors.Transparent,
        MinimumY = double.MinValue,
        Fill = OxyColors.Transparent,
        StrokeThickness = 0,
        Layer = OxyAnnotationLayer.AboveSeries,
      };

      // The centre line stays transparent until a result event colours it. Its horizontal extent
      // is clipped to the X span by MinimumX and MaximumX.
      var centerLine = new OxyLineAnnotation
      {
        Color = OxyColors.Transparent,
        Type = OxyLineAnnotationType.Horizontal,
        StrokeThickness = 1,
        LineStyle = OxyLineStyle.Solid,
        Layer = OxyAnnotationLayer.AboveSeries,
      };

      // The edge lines start in the plot's subtitle colour. The first Average, IsValid or
      // IsPassing event overwrites it with the shared fill colour.
      var leftXLine = new OxyLineAnnotation
      {
        Color = PlotModel.SubtitleColor,
        Type = OxyLineAnnotationType.Vertical,
        StrokeThickness = 1,
        LineStyle = OxyLineStyle.Solid,
        Layer = OxyAnnotationLayer.AboveSeries,
      };

      var rightXLine = new OxyLineAnnotation
      {
        Color = PlotModel.SubtitleColor,
        Type = OxyLineAnnotationType.Vertical,
        StrokeThickness = 1,
        LineStyle = OxyLineStyle.Solid,
        Layer = OxyAnnotationLayer.AboveSeries,
      };

      var textLabel = new LimitDataAnnotation(PlotModel);
      m_limitListStacker.Add(textLabel);

      PropertyChangedEventHandler limitChangedHandler = (s, e) =>
      {
        switch (e.PropertyName)
        {
          case "Label":
            textLabel.Text = GetInfoText();
            InvalidatePlot();
            break;

          case "X1":
          case "X2":
          case "XUnit":
            if (limitResult.IsValid)
            {
              double minX = UnitExtensions.Convert(XDisplayUnit, Math.Min(limit.X1, limit.X2), limit.XUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              double maxX = UnitExtensions.Convert(XDisplayUnit, Math.Max(limit.X1, limit.X2), limit.XUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              // The chained assignment gives the clamped left edge to both rectangles, the centre
              // line's start and the left vertical line; the next line does the same for the right
              // edge.
              upperShadedRegion.MinimumX = lowerShadedRegion.MinimumX = centerLine.MinimumX = leftXLine.X = double.IsNegativeInfinity(minX) ? double.MinValue : minX;
              upperShadedRegion.MaximumX = lowerShadedRegion.MaximumX = centerLine.MaximumX = rightXLine.X = double.IsPositiveInfinity(maxX) ? double.MaxValue : maxX;
              InvalidatePlot();
            }
            break;

          case "Ripple":
          case "YUnit":
            if (limitResult.IsValid)
            {
              // Without both extremes the window is left where it was, but a redraw is still
              // requested.
              if (limitResult.Maximum.HasValue && limitResult.Minimum.HasValue)
              {
                // Measured extremes are converted with the unit arguments in the opposite order to
                // the conversion that follows the window calculation.
                var max = UnitExtensions.Convert(limit.YUnit, limitResult.Maximum.Value.Y, YDisplayUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
                var min = UnitExtensions.Convert(limit.YUnit, limitResult.Minimum.Value.Y, YDisplayUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
                var ripple = Math.Abs(limit.Ripple) / 2;
                // The window is centred on the midpoint of the extremes. For example, max 3, min
                // -1 and Ripple 2 give an average of 1 and a half-height of 1, so the window runs
                // from 0 to 2; the plot shades above 2 and below 0. The centre line is not moved
                // here.
                var avg = (max + min) / 2;
                var maxY = avg + ripple;
                var minY = avg - ripple;
                maxY = UnitExtensions.Convert(YDisplayUnit, maxY, limit.YUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
                minY = UnitExtensions.Convert(YDisplayUnit, minY, limit.YUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
                if (double.IsPositiveInfinity(maxY)) maxY = double.MaxValue;
                if (double.IsNegativeInfinity(minY)) minY = double.MinValue;
                upperShadedRegion.MinimumY = maxY;
                lowerShadedRegion.MaximumY = minY;
              }
              InvalidatePlot();
            }
            break;
        }
      };

      // Average recomputes the window, text and colours; IsValid recolours and replays the limit
      // handler; IsPassing refreshes only the text and colours.
      PropertyChangedEventHandler resultChangedHandler = (s, e) =>
      {
        switch (e.PropertyName)
        {
          case "Average":
            if (!limitResult.IsValid)
              break;

            // Geometry needs all three statistics; the text and colour updates below still run
            // when any of them is missing.
            if (limitResult.Maximum.HasValue && limitResult.Minimum.HasValue && limitResult.Average.HasValue)
            {
              var max = UnitExtensions.Convert(limit.YUnit, limitResult.Maximum.Value.Y, YDisplayUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              var min = UnitExtensions.Convert(limit.YUnit, limitResult.Minimum.Value.Y, YDisplayUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              var ripple = Math.Abs(limit.Ripple) / 2;
              double maxY;
              double minY;

              // A passing result centres the window on the measured average, then slides it to
              // take in any extreme that sticks out. For example, average 1 and half-height 1 give
              // 0..2. A max of 2.5 shifts the window up by 0.5 to 0.5..2.5, and a min of 0.8 then
              // needs no change.
              if (limitResult.IsPassing ?? false)
              {
                var avg = UnitExtensions.Convert(limit.YUnit, limitResult.Average.Value, YDisplayUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
                maxY = avg + ripple;
                minY = avg - ripple;

                if (max > maxY)
                {
                  minY += (max - maxY);
                  maxY = max;
                }
                if (min < minY)
                {
                  maxY -= (minY - min);
                  minY = min;
                }
              }
              else
              {
                // Failing or unknown results centre the window on the midpoint of the extremes,
                // the same way the Ripple branch of the limit handler does.
                var avg = (max + min) / 2;
                maxY = avg + ripple;
                minY = avg - ripple;
              }
              maxY = UnitExtensions.Convert(YDisplayUnit, maxY, limit.YUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              minY = UnitExtensions.Convert(YDisplayUnit, minY, limit.YUnit, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
              if (double.IsPositiveInfinity(maxY)) maxY = double.MaxValue;
              if (double.IsNegativeInfinity(minY)) minY = double.MinValue;
              upperShadedRegion.MinimumY = maxY;
              lowerShadedRegion.MaximumY = minY;
              // The centre line sits halfway between the two final inner edges.
              centerLine.Y = (maxY + minY) / 2;
            }

            textLabel.Text = GetInfoText();
            // Colour rule shared by the three branches: transparent when there is no average,
            // otherwise pass or fail. An invalid result forces every shape to transparent
            // regardless.
            var avgFillColor = !limitResult.Average.HasValue
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            upperShadedRegion.Fill = lowerShadedRegion.Fill
              = centerLine.Color = leftXLine.Color = rightXLine.Color = limitResult.IsValid
                  ? avgFillColor
                  : OxyColors.Transparent;
            textLabel.Color = (limitResult.IsPassing ?? false) ? m_passColorSolid : m_failColorSolid;
            InvalidatePlot();
            break;

          case "IsValid":
            var newFillColor = !limitResult.Average.HasValue
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            upperShadedRegion.Fill = lowerShadedRegion.Fill
              = centerLine.Color = leftXLine.Color = rightXLine.Color = limitResult.IsValid
                  ? newFillColor
                  : OxyColors.Transparent;
            // Replays text, X span and window, because the limit handler skips geometry while the
            // result is invalid.
            limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
            limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
            limitChangedHandler(null, new PropertyChangedEventArgs("Ripple"));
            break;

          // Colours and text only; the window's position is left unchanged.
          case "IsPassing":
            textLabel.Text = GetInfoText();
            var passFillColor = !limitResult.Average.HasValue
              ? OxyColors.Transparent
              : (limitResult.IsPassing ?? false) ? m_passColorTransparent : m_failColorTransparent;
            upperShadedRegion.Fill = lowerShadedRegion.Fill
              = centerLine.Color = leftXLine.Color = rightXLine.Color = limitResult.IsValid
                  ? passFillColor
                  : OxyColors.Transparent;
            textLabel.Color = (limitResult.IsPassing ?? false) ? m_passColorSolid : m_failColorSolid;
            InvalidatePlot();
            break;
        }
      };

      limit.PropertyChanged += limitChangedHandler;
      limitResult.PropertyChanged += resultChangedHandler;

      // Priming: text and X span come from the limit handler. The Average call then builds the
      // window, centre line and colours, and IsPassing sets the final label colour.
      limitChangedHandler(null, new PropertyChangedEventArgs("Label"));
      limitChangedHandler(null, new PropertyChangedEventArgs("X1"));
      resultChangedHandler(null, new PropertyChangedEventArgs("Ripple"));
      resultChangedHandler(null, new PropertyChangedEventArgs("Average"));
      resultChangedHandler(null, new PropertyChangedEventArgs("IsPassing"));

      // Annotations are added to the plot in this order; BindToPlotModel then puts every
      // annotation except the label below the series.
      return new Decoration
      {
        Annotations = new OxyAnnotation[] { upperShadedRegion, centerLine, lowerShadedRegion, leftXLine, rightXLine, textLabel },
        LimitChangeHandler = limitChangedHandler,
        ResultChangeHandler = resultChangedHandler,
      };
    }

    #endregion
  }
}
