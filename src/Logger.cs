/*
 * Writes log lines at four levels through Trace.WriteLine, with the level name as the category.
 */
using System.Diagnostics;
using System.Globalization;

namespace Keyence.AR.DiagnosticsLog
{
    /// <summary>
    /// Writes each formatted line with its level through System.Diagnostics.Trace.
    /// </summary>
    internal class Logger
    {
        public void Verbose(string format, params object[] args)
        {
            Write("Verbose", format, args);
        }

        public void Info(string format, params object[] args)
        {
            Write("Info", format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write("Warn", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            // With no arguments the format is written as is, so braces in a plain message do not
            // throw; otherwise it is formatted with the invariant culture.
            Trace.WriteLine(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args), level);
        }
    }
}
