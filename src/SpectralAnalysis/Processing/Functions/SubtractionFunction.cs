/*
 * Supplies complex subtraction, first operand minus second, as the per-point rule of
 * BinaryOperator.
 */
using Mirotix.Platform;

namespace SpectralAnalysis.Processing.Functions
{
    public class SubtractionFunction : BinaryOperator
    {
        public SubtractionFunction()
        { }

        protected override ComplexNumber Compute(ComplexNumber a, ComplexNumber b)
        {
            return a - b;
        }
    }
}
