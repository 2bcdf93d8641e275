namespace Mirotix.Platform
{
    public interface ILogger
    {
        /// <summary>
        /// Writes one line; with args, format is a composite format string.
        /// </summary>
        void Log(string format, params object[] args);
    }
}
