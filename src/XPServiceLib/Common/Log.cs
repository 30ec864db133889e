namespace BravaRex.Common
{
    using System.Diagnostics;

    /// <summary>
    /// Writes the XPService libraries' log messages
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Writes an error message to the trace listeners
        /// </summary>
        /// <param name="message"> The error message. </param>
        public static void LogError(string message)
        {
            Trace.TraceError(message);
        }
    }
}
