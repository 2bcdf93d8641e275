using Mirotix.Platform;
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
  /// <summary>
  /// Holds the smaller value, compared by real part for scalar traces and by magnitude otherwise.
  /// On a tie the held value wins.
  /// </summary>
  public class MinHoldFunction : HoldFunction
  {
    protected override ComplexNumber Select(ComplexNumber a, ComplexNumber b)
    {
      if (m_input.Value.Scalar)
      {
        return a.Real <= b.Real ? a : b;
      }
      else
      {
        return ComplexMath.Mag(a) <= ComplexMath.Mag(b) ? a : b;
      }
    }
  }
}
