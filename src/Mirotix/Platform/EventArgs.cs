/*
 * Event data carrying one value of any type, set once.
 */
namespace Mirotix.Platform
{
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T value)
        {
            this.Value = value;
        }

        public T Value { get; private set; }
    }
}
