using System;
using System.Text;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// Shows bytes as text for the log.
    /// </summary>
    internal static class BinaryTransformer
    {
        /// <summary>
        /// The bytes as hex pairs, such as "4F 4B 0D".
        /// </summary>
        public static string GetString(byte[] data, int offset, int count)
        {
            return BitConverter.ToString(data, offset, count).Replace('-', ' ');
        }

        /// <summary>
        /// The bytes decoded with the given encoding.
        /// </summary>
        public static string GetString(byte[] data, int offset, int count, Encoding encoding)
        {
            return encoding.GetString(data, offset, count);
        }
    }
}
