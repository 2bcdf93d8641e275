/*
 * Divides trace A by trace B point by point as complex numbers.
 */
using Mirotix.Platform;
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
  public class DivisionFunction : BinaryOperator
  {
    protected override ComplexNumber Compute(ComplexNumber a, ComplexNumber b)
    {
      return a / b;
    }
  }
}
