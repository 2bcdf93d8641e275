namespace IVAApp.WPF.Services
{
    using System;

    /// <summary>
    /// Tells listeners to free what they can when memory runs low.
    /// </summary>
    public class MemoryManager : IMemoryManager
    {
        /// <summary>
        /// Raised by <see cref="FireLowMemory"/>.
        /// </summary>
        public event EventHandler LowMemory;

        /// <summary>
        /// Raises <see cref="LowMemory"/>.
        /// </summary>
        public void FireLowMemory()
        {
            var handler = this.LowMemory;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
