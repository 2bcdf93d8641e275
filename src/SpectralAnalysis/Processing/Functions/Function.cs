/*
 * Provides the base for processing nodes. Results go into an output buffer that observers
 * subscribe to. Input updates call Process, and input errors are forwarded to the output.
 */
using System;
using Mirotix.Platform;
using Mirotix.Platform.Plots;

namespace SpectralAnalysis.Processing.Functions
{
  public abstract class Function : IObservable<TraceData>
  {
    protected Buffer<TraceData> m_output = new Buffer<TraceData>();

    public abstract void Process();

    public IDisposable Subscribe(IObserver<TraceData> observer)
    {
      return m_output.Subscribe(observer);
    }
    protected void OnInputError(object sender, EventArgs<Exception> e)
    {
      m_output.OnError(e.Value);
    }
    protected void OnInputNext(object sender, EventArgs e)
    {
      Process();
    }
  }
}
