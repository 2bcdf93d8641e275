/*
 * Raises each complex value to the power N; x is ignored. The optional measurement type is passed
 * to the base constructor.
 */
using Mirotix.Platform;
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
  public class PowFunction : UnaryOperator
  {
    public PowFunction(double n, MeasurementType? type = null)
      : base(type)
    {
      N = n;
    }

    public double N
    {
      get;
      set;
    }

    protected override ComplexNumber Compute(double x, ComplexNumber a)
    {
      return ComplexMath.Pow(a, N);
    }
  }
}
