/*
 * Base for functions with one trace input: the constructor hooks the input buffer's Error and Next
 * events, and Source attaches the upstream observable to that buffer.
 */
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
    public abstract class UnaryFunction : Function
    {
        public UnaryFunction()
        {
            m_input.Error += OnInputError;
            m_input.Next += OnInputNext;
        }

        public System.IObservable<TraceData> Source
        {
            get { return m_input.Source; }
            set { m_input.Source = value; }
        }

        protected Buffer<TraceData> m_input = new Buffer<TraceData>();
    }
}
