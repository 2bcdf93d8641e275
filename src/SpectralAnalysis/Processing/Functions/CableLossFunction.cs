/*
 * Scales each value by the linear factor for twice the per-metre loss at distance x.
 */
using System;
using Mirotix.Platform;
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
  public class CableLossFunction : UnaryOperator
  {
    public double CableLoss_dB_per_m
    {
      get;
      set;
    }

    protected override ComplexNumber Compute(double x, ComplexNumber y)
    {
      // For example, a loss of 0.5 dB/m at x = 10 gives 10^(10/20), about 3.162.
      return y * Math.Pow(10, 2 * CableLoss_dB_per_m * x / 20);
    }
  }
}
