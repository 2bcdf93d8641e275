/*
 * Keeps a running hold: each new input is merged point by point with the previous output, which
 * serves as the held state, using Select. Points past the previous output's length are copied
 * straight from the input. A null input publishes null, so the next input starts a fresh hold.
 * Reset restarts the hold by republishing the current input.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace SpectralAnalysis.Processing.Functions
{
  public abstract class HoldFunction : UnaryFunction
  {
    public void Reset()
    {
      m_output.OnNext(m_input.Value);
    }

    public override void Process()
    {
      try
      {
        var input = m_input.Value;
        var output = m_output.Value;

        if (input == null)
        {
          m_output.OnNext(null);
        }
        else
        {
          var result = new TraceData(input.Time_s, input.Type, input.XUnit, input.YUnit, 
            new SortedList<double, ComplexNumber>(), 
            input.EndOfSweep, input.CompleteSweep);

          int common = 0;
          if (output != null)
          {
            // Points are paired by index, not by x; the keys always come from the new input.
            common = Math.Min(output.Points.Count, input.Points.Count);
          }
          for (int i = 0; i < common; i++)
          {
            double x = input.Points.Keys[i];
            ComplexNumber a = output.Points.Values[i];
            ComplexNumber b = input.Points.Values[i];

            result.Points[x] = Select(a, b);
          }
          for (int i = common; i < input.Points.Count; i++)
          {
            double x = input.Points.Keys[i];
            ComplexNumber b = input.Points.Values[i];

            result.Points[x] = b;
          }

          m_output.OnNext(result);
        }
      }
      catch (Exception e)
      {
        m_output.OnError(e);
      }
    }

    protected abstract ComplexNumber Select(ComplexNumber a, ComplexNumber b);
  }
}
