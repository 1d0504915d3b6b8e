/*
 * Holds one Logger, created once with the class and shared by the whole library.
 */
using Keyence.AR.DiagnosticsLog;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// The library's logger.
    /// </summary>
    internal static class LogAccessor
    {
        private static readonly Logger _log = new Logger();

        public static Logger Log
        {
            get { return _log; }
        }
    }
}
