namespace IVAApp.WPF.Services
{
    using System;
    using System.Threading.Tasks;
    using System.Windows.Threading;

    /// <summary>
    /// Runs actions on the WPF user-interface thread.
    /// </summary>
    public class MainThreadDispatcher : IDispatcher
    {
        private readonly Dispatcher m_dispatcher;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainThreadDispatcher"/> class.
        /// </summary>
        /// <param name="dispatcher">The dispatcher of the user-interface thread.</param>
        public MainThreadDispatcher(Dispatcher dispatcher)
        {
            this.m_dispatcher = dispatcher;
        }

        /// <summary>
        /// Runs the action on the user-interface thread: at once when called there, otherwise
        /// queued.
        /// </summary>
        public Task Invoke(Action action)
        {
            if (this.m_dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return this.m_dispatcher.InvokeAsync(action).Task;
        }

        /// <summary>
        /// Runs the function on the user-interface thread and gives its result.
        /// </summary>
        public Task<T> Invoke<T>(Func<T> func)
        {
            if (this.m_dispatcher.CheckAccess())
            {
                return Task.FromResult(func());
            }

            return this.m_dispatcher.InvokeAsync(func).Task;
        }
    }
}
