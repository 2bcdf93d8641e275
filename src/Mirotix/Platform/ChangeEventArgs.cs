/*
 * Event data carrying a value's old state as From and its new one as To.
 */
namespace Mirotix.Platform
{
    public class ChangeEventArgs<T> : System.EventArgs
    {
        public ChangeEventArgs(T from, T to)
        {
            this.From = from;
            this.To = to;
        }

        public T From { get; private set; }
        public T To { get; private set; }
    }
}
