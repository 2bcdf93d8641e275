/*
 * Re-expresses the input trace in the chosen x and y units, optionally clamping values into a
 * range per unit. The output keeps only real values. Changing either unit re-runs Process at once.
 * Unconvertible units or a missing input produce null.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace SpectralAnalysis.Processing.Functions
{
  public class FormatFunction : UnaryFunction
  {
    private Unit m_xUnit;
    private Unit m_yUnit;
    /// <summary>
    /// Maps a target unit to a range; any converted value in that unit is moved to the closest
    /// value inside the range. If no map is passed, the map is empty and nothing is clamped.
    /// </summary>
    private Dictionary<Unit, Range> m_unitCoercian;

    public FormatFunction(Dictionary<Unit, Range> unitCoercion = null)
    {
      m_unitCoercian = unitCoercion ?? new Dictionary<Unit, Range>();
    }

    public Unit XUnit
    {
      get { return m_xUnit; }
      set { if (value != m_xUnit) { m_xUnit = value; Process(); } }
    }

    public Unit YUnit
    {
      get { return m_yUnit; }
      set { if (value != m_yUnit) { m_yUnit = value; Process(); } }
    }

    /// <summary>
    /// Assigns both units before one Process call, so no output is produced with only one unit
    /// changed.
    /// </summary>
    public void SetUnits(Unit xUnit, Unit yUnit)
    {
      if (xUnit != m_xUnit || yUnit != m_yUnit)
      {
        m_xUnit = xUnit;
        m_yUnit = yUnit;
        Process();
      }
    }

    public override void Process()
    {
      try
      {
        var input = m_input.Value;
        if (input == null ||
          !m_xUnit.CanConvert(input.XUnit) ||
          !m_yUnit.CanConvert(input.YUnit))
        {
          m_output.OnNext(null);
        }
        else
        {
          var output = new TraceData(input.Time_s, input.Type, m_xUnit, m_yUnit,
            new SortedList<double, ComplexNumber>(), 
            input.EndOfSweep, input.CompleteSweep, 
            input.P1_dBm, input.P2_dBm);

          for (int i = 0; i < input.Points.Count; i++)
          {
            double x = Units.Convert(m_xUnit, input.Points.Keys[i], input.XUnit);
            // The y conversion also receives the trace's P1 and P2 powers; only the real part of
            // the result is kept.
            double y = Units.Convert(m_yUnit, input.Points.Values[i], input.YUnit, input.P1_dBm, input.P2_dBm).Real;

            // VSWR below 1 is pushed to infinity instead of being shown as a finite value.
            if (m_yUnit == Unit.VSWR && y < 1) // prevents instability at the edge 
              y = double.PositiveInfinity;

            if (m_unitCoercian.ContainsKey(m_xUnit)) x = m_unitCoercian[m_xUnit].GetClosestValueInRange(x);
            if (m_unitCoercian.ContainsKey(m_yUnit)) y = m_unitCoercian[m_yUnit].GetClosestValueInRange(y);

            // If clamping maps two inputs to the same x, the later point replaces the earlier one.
            output.Points[x] = new ComplexNumber(y, 0);
          }

          m_output.OnNext(output);
        }
      }
      catch (Exception e)
      {
        m_output.OnError(e);
      }
    }
  }
}
