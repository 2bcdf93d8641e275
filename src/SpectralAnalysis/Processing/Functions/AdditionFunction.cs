/*
 * Adds trace B to trace A point by point as complex numbers.
 */
using Mirotix.Platform;
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
  public class AdditionFunction : BinaryOperator
  {
    protected override ComplexNumber Compute(ComplexNumber a, ComplexNumber b)
    {
      return a + b;
    }
  }
}
