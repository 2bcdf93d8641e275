namespace IVAApp.WPF.Services
{
    using System;
    using Mirotix.Platform;

    /// <summary>
    /// The desktop has no location source: listening is recorded, and no location comes.
    /// </summary>
    public class Locator : ILocator
    {
        /// <summary>
        /// Never raised on the desktop.
        /// </summary>
        public event EventHandler<EventArgs<Location>> LocationChanged;

        /// <summary>
        /// Gets a value indicating whether a caller asked for locations.
        /// </summary>
        public bool IsListening { get; private set; }

        /// <summary>
        /// Starts listening.
        /// </summary>
        public void StartListening(uint minTime_ms = 1000, double minDistance_m = 10)
        {
            this.IsListening = true;
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void StopListening()
        {
            this.IsListening = false;
        }
    }
}
