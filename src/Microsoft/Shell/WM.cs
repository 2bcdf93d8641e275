namespace Microsoft.Shell
{
    /// <summary>
    /// Windows window message identifiers (winuser.h), the message type of
    /// <see cref="NativeMethods.MessageHandler"/>. No handler reads a particular message yet.
    /// </summary>
    internal enum WM : uint
    {
    }
}
