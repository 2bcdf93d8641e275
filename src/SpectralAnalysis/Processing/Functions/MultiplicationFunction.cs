/*
 * Supplies complex multiplication of the two operands as the per-point rule of BinaryOperator.
 */
using Mirotix.Platform;

namespace SpectralAnalysis.Processing.Functions
{
    public class MultiplicationFunction : BinaryOperator
    {
        public MultiplicationFunction()
        { }

        protected override ComplexNumber Compute(ComplexNumber a, ComplexNumber b)
        {
            return a * b;
        }
    }
}
