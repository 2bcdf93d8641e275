/*
 * Runs queued actions one at a time, in the order added, on one background task started by the
 * constructor. An action's exception goes to the UnhandledException event and the loop carries on;
 * finalization calls CompleteAdding, which ends the loop.
 */
namespace Gardezo.IVACore
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    public class ActionQueue
    {
        public ActionQueue()
        {
            Task.Run(() =>
            {
                foreach (var action in m_actions.GetConsumingEnumerable())
                {
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown by handlers are swallowed so a failing handler does
                        // not stop the consuming loop.
                        try
                        {
                            var eventHandler = this.UnhandledException;
                            if (eventHandler != null)
                                eventHandler(this, new UnhandledExceptionEventArgs(ex, false));
                        }
                        catch
                        {
                        }
                    }
                }
            });
        }

        ~ActionQueue()
        {
            m_actions.CompleteAdding();
        }

        public void Add(Action action)
        {
            m_actions.Add(action);
        }

        /// <summary>
        /// Counts waiting actions only; an action being run has already been taken out.
        /// </summary>
        public int Count { get { return m_actions.Count; } }

        public event UnhandledExceptionEventHandler UnhandledException;

        private BlockingCollection<Action> m_actions = new BlockingCollection<Action>();
    }
}
