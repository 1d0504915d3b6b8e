using System;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// One entry of a remote directory listing.
    /// </summary>
    public class FtpFileInfo
    {
        public FtpFileInfo(string name, DateTime time, bool isFile)
        {
            Name = name;
            Time = time;
            IsFile = isFile;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The last write time the listing shows; a default DateTime when it could not be read.
        /// </summary>
        public DateTime Time { get; private set; }

        /// <summary>
        /// False for a directory.
        /// </summary>
        public bool IsFile { get; private set; }
    }
}
