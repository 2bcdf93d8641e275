/*
 * Relays a stream of values. It subscribes to one upstream source, remembers the latest value and
 * passes each value and error on to its own observers. After that it raises the Next or Error
 * event. Functions use it both to receive input and to publish output, and they read Value to get
 * the most recent item.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;

namespace SpectralAnalysis.Processing
{
  public class Buffer<T> : IObservable<T>, IObserver<T>
  {
    public event EventHandler<EventArgs<Exception>> Error;
    public event EventHandler Next;

    private IObservable<T> m_source;
    private IDisposable m_unsubscriber;
    private List<IObserver<T>> m_observers = new List<IObserver<T>>();

    public Buffer() { }

    public IObservable<T> Source
    {
      get { return m_source; }
      set
      {
        // Resubscribing only on a real change avoids a duplicate subscription to the same source.
        if (m_source != value)
        {
          if (m_source != null)
          {
            m_unsubscriber.Dispose();
          }
          m_source = value;
          if (m_source != null)
          {
            m_unsubscriber = m_source.Subscribe(this);
          }
          else
          {
            // Clearing the source pushes default(T), which is null for traces, so downstream nodes
            // see the input as gone.
            OnNext(default(T));
          }
        }
      }
    }
    public T Value { get; private set;  }

    public void OnCompleted()
    {
      throw new NotImplementedException();
    }

    public void OnError(Exception error)
    {
      lock (m_observers)
      {
        // Copying to an array lets an observer unsubscribe during the callback without changing
        // the list being enumerated; the lock is re-entrant on the same thread.
        foreach (IObserver<T> observer in m_observers.ToArray())
        {
          observer.OnError(error);
        }
      }
      var handler = Error; if (handler != null) handler(this, new EventArgs<Exception>(error));
    }

    public void OnNext(T value)
    {
      // Value is stored before anyone is notified, so observers and Next handlers that read Value
      // see the new item.
      Value = value;
      lock (m_observers)
      { 
        foreach (IObserver<T> observer in m_observers.ToArray())
        {
          observer.OnNext(value);
        }
      }
      var handler = Next; if (handler != null) handler(this, EventArgs.Empty);
    }

    public IDisposable Subscribe(IObserver<T> observer)
    {
      lock (m_observers)
      {
        // A duplicate subscribe is ignored, but it still gets its own unsubscriber, and disposing
        // either one removes the single entry.
        if (!m_observers.Contains(observer))
        {
          m_observers.Add(observer);
        }
      }
      return new Unsubscriber<T>(m_observers, observer);
    }

    private class Unsubscriber<U> : IDisposable
    {
      private List<IObserver<U>> m_observers;
      private IObserver<U> m_observer;

      public Unsubscriber(List<IObserver<U>> observers, IObserver<U> observer)
      {
        m_observers = observers;
        m_observer = observer;
      }

      /// <summary>
      /// Locks the shared list, the same lock Buffer uses, so removal cannot interleave with a
      /// notification pass.
      /// </summary>
      public void Dispose()
      {
        lock (m_observers)
        {
          m_observers.Remove(m_observer);
        }
      }
    }
  }
}
