/*
 * Combines two trace streams. Each input first goes into a raw source buffer. An update on either
 * side reads the latest trace from both and classifies how they relate. It then rewrites B, or
 * both traces, onto A's units and a common x grid, pushes the results into m_inputA and m_inputB,
 * and calls Process. Subclasses read those aligned inputs, so they can pair points by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace SpectralAnalysis.Processing.Functions
{
  public abstract class BinaryFunction : Function
  {
    public event EventHandler<EventArgs<BinarySourceCompatibility>> SourceCompatibilityChanged;

    /// <summary>
    /// Raw upstream traces; m_inputA and m_inputB below hold the aligned copies that Process reads.
    /// </summary>
    private Buffer<TraceData> m_sourceA = new Buffer<TraceData>();
    private Buffer<TraceData> m_sourceB = new Buffer<TraceData>();
    private BinarySourceCompatibility m_sourceCompatibility;

    protected Buffer<TraceData> m_inputA = new Buffer<TraceData>();
    protected Buffer<TraceData> m_inputB = new Buffer<TraceData>();

    public BinaryFunction()
    {
      // Both sources share one handler, so an update on either side recomputes with the other
      // side's last value, which is null until it first arrives.
      m_sourceA.Error += OnError;
      m_sourceA.Next += OnNext;
      m_sourceB.Error += OnError;
      m_sourceB.Next += OnNext;
    }

    public IObservable<TraceData> SourceA
    {
      get { return m_sourceA.Source; }
      set { m_sourceA.Source = value; }
    }

    public IObservable<TraceData> SourceB
    {
      get { return m_sourceB.Source; }
      set { m_sourceB.Source = value; }
    }

    public BinarySourceCompatibility SourceCompatibility 
    {
      get { return m_sourceCompatibility; }
      private set 
      {
        // The event fires only when the classification actually changes, not on every trace.
        if (m_sourceCompatibility != value)
        {
          m_sourceCompatibility = value;
          var handler = SourceCompatibilityChanged;
          EventArgs<BinarySourceCompatibility> e = new EventArgs<BinarySourceCompatibility>(m_sourceCompatibility);
          if (handler != null) handler(this, e);
        }
      }
    }

    private void OnNext(object sender, EventArgs e)
    {
      var traceA = m_sourceA.Value;
      var traceB = m_sourceB.Value;
      var sourceCompatibility = DetermineCompatibility(traceA, traceB);
      switch (sourceCompatibility)
      {
        case BinarySourceCompatibility.Full:
          // In the Full case the ranges and steps already match in A's units, so only the units
          // may differ. B's keys and values are converted into A's units, and if the units are
          // equal B is passed on untouched.
          if (traceA.XUnit != traceB.XUnit || traceA.YUnit != traceB.YUnit)
          {
            var newPoints = new SortedList<double, ComplexNumber>();
            foreach (var point in traceB.Points)
            {
              double x = traceA.XUnit.Convert(point.Key, traceB.XUnit);
              ComplexNumber y = GetMathCompatibleValue(traceA.YUnit, point.Value, traceB.YUnit);
              // If two converted keys become equal, the later point overwrites the earlier one.
              newPoints[x] = y;
            }
            traceB = new TraceData(traceB.Time_s, traceA.Type, traceA.XUnit, traceA.YUnit,
              newPoints, traceB.EndOfSweep, traceB.CompleteSweep);
          }
          break;
        case BinarySourceCompatibility.SameRange:
        case BinarySourceCompatibility.PartialRange:
          {
            // Both traces are resampled onto the overlap of their ranges, using the finer of the
            // two steps. For example, A from 1 to 10 with step 1 and B from 5 to 15 with step 0.5
            // in A's unit give a grid from 5 to 10 stepped by 0.5.
            Range aRange = traceA.Range;
            Range bRange = traceA.XUnit.Convert(traceB.Range, traceB.XUnit);
            Range unionRange = aRange.Intersect(bRange);
            unionRange.Step = Math.Min(aRange.Step, bRange.Step);
            var newXAxis = unionRange.GetValues();
            var aXAxis = newXAxis;
            // The shared grid is converted back into B's x unit so B can be interpolated against
            // its own original keys.
            var bXAxis = newXAxis.Select(p => traceB.XUnit.Convert(p, traceA.XUnit)).ToList();

            var aValues = ComplexMath.Interpolate(aXAxis, traceA.Points.Keys, traceA.Points.Values);
            var bValues = ComplexMath.Interpolate(bXAxis, traceB.Points.Keys, traceB.Points.Values);

            var newPointsA = new SortedList<double, ComplexNumber>();
            var newPointsB = new SortedList<double, ComplexNumber>();
            for (int i = 0; i < newXAxis.Count; i++)
            {
              var x = newXAxis[i];
              newPointsA[x] = aValues[i];
              // Only B's values need unit conversion; A's values are already in A's y unit.
              newPointsB[x] = GetMathCompatibleValue(traceA.YUnit, bValues[i], traceB.YUnit);
            }

            traceA = new TraceData(traceA.Time_s, traceA.Type, traceA.XUnit, traceA.YUnit,
              newPointsA, traceA.EndOfSweep, traceA.CompleteSweep);

            // The rebuilt B takes A's type and units, so the two inputs differ only in their
            // values.
            traceB = new TraceData(traceB.Time_s, traceA.Type, traceA.XUnit, traceA.YUnit,
              newPointsB, traceB.EndOfSweep, traceB.CompleteSweep);
          }
          break;
        // Incompatible sources become null inputs, and the operator then publishes null.
        case BinarySourceCompatibility.Nill:
          traceA = null;
          traceB = null;
          break;
        default:
          throw new NotImplementedException();
      }
      // The compatibility is published before the inputs are pushed, so SourceCompatibilityChanged
      // handlers see the new state before Process runs.
      SourceCompatibility = sourceCompatibility;
      m_inputA.OnNext(traceA);
      m_inputB.OnNext(traceB);
      OnInputNext(sender, e);
    }

    private void OnError(object sender, EventArgs<Exception> e)
    {
      OnInputError(sender, e);
    }

    /// <summary>
    /// Returns Nill if either trace is null, if the x units cannot be converted, if the y units
    /// cannot be combined, if either range is empty or if the ranges do not overlap. Otherwise it
    /// returns Full when start, end and step all match after converting B's range into A's x unit,
    /// SameRange when only the endpoints match, and PartialRange when the ranges merely overlap.
    /// </summary>
    public static BinarySourceCompatibility DetermineCompatibility(TraceData traceA, TraceData traceB)
    {
      if (traceA == null || traceB == null ||
        !traceA.XUnit.CanConvert(traceB.XUnit) || !IsMathCompatible(traceA.YUnit, traceB.YUnit))
      {
        return BinarySourceCompatibility.Nill;
      }
      else
      {
        Range aRange = traceA.Range;
        Range bRange = traceB.Range;
        if (aRange.IsEmpty || bRange.IsEmpty)
        {
          return BinarySourceCompatibility.Nill;
        }
        else
        {
          bRange = traceA.XUnit.Convert(traceB.Range, traceB.XUnit);
          // These are exact double comparisons, so a conversion that adds rounding noise leads to
          // PartialRange and the resampling path rather than Full.
          if (aRange.Start == bRange.Start && aRange.End == bRange.End)
          {
            if (aRange.Step == bRange.Step)
            {
              return BinarySourceCompatibility.Full;
            }
            else
            {
              return BinarySourceCompatibility.SameRange;
            }
          }
          else if (aRange.Intersect(bRange).IsEmpty)
          {
            return BinarySourceCompatibility.Nill;
          }
          else
          {
            return BinarySourceCompatibility.PartialRange;
          }
        }
      }
    }

    public static bool IsMathCompatible(Unit? a, Unit? b)
    {
      // An absolute or carrier-relative level (dBm, dBc) can be combined with anything convertible
      // to plain dB, for example dBm with a dB offset.
      if ((a == Unit.dBm || a == Unit.dBc) && Unit.dB.CanConvert(b)) return true;
      if (a.HasValue && a.CanConvert(b)) return true;
      return false;
    }

    private static ComplexNumber GetMathCompatibleValue(Unit? a, ComplexNumber value, Unit? b)
    {
      // Direct conversion is tried first; the dB path only handles the dBm or dBc cases accepted
      // by IsMathCompatible.
      if (a.CanConvert(b)) return a.Convert(value, b);
      if ((a == Unit.dBm || a == Unit.dBc) && Unit.dB.CanConvert(b)) return Unit.dB.Convert(value, b);
      throw new ArgumentException("Invalid operand combination.");
    }
  }
}
