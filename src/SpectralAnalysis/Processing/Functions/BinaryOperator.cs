/*
 * Applies Compute to each pair of points with the same index in the two aligned inputs. The result
 * keeps A's keys, type and units and takes the later of the two timestamps. A sweep counts as
 * ended or complete only if both inputs are. A null input yields null, and exceptions are sent to
 * the output as errors.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
  public abstract class BinaryOperator : BinaryFunction
  {
    public override void Process()
    {
      try
      {
        var traceA = m_inputA.Value;
        var traceB = m_inputB.Value;

        if (traceA == null || traceB == null)
        {
          m_output.OnNext(null);
        }
        else
        {
          var result = new TraceData(Math.Max(traceA.Time_s, traceB.Time_s), traceA.Type, traceA.XUnit, traceA.YUnit,
            new SortedList<double, ComplexNumber>(), 
            traceA.EndOfSweep && traceB.EndOfSweep, traceA.CompleteSweep && traceB.CompleteSweep);
          // Pairing by index relies on BinaryFunction having put both traces on the same grid; any
          // extra points beyond the shorter trace are dropped.
          int common = Math.Min(traceA.Points.Count, traceB.Points.Count);
          for (int i = 0; i < common; i++)
          {
            result.Points[traceA.Points.Keys[i]] = Compute(traceA.Points.Values[i], traceB.Points.Values[i]);
          }
          m_output.OnNext(result);
        }
      }
      catch (Exception e)
      {
        m_output.OnError(e);
      }
    }

    protected abstract ComplexNumber Compute(ComplexNumber a, ComplexNumber b);
  }
}
