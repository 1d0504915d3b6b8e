namespace Keyence.AR.Communication
{
    /// <summary>
    /// The transport an error came from.
    /// </summary>
    public enum CommunicationProtocol
    {
        Tcp,
        Udp,
        Ftp,
        SerialPort,
        Usb,
    }

    /// <summary>
    /// The kind of link a request client uses.
    /// </summary>
    public enum CommunicationType
    {
        Rs232C,
        Usb,
    }

    /// <summary>
    /// How an asynchronous receive ended.
    /// </summary>
    public enum ExitStatus
    {
        Received,
        Timeout,
        Error,
        Canceled,
    }

    /// <summary>
    /// Error codes of the FTP client's own failures. They are 1000 or more, so FtpRequestClient
    /// does not continue after them.
    /// </summary>
    public enum ApplicationError
    {
        FtpListFailed = 1001,
        FtpInvalidFileList = 1002,
        FtpStoreInvalidStream = 1004,
        FtpStoreInvalidUserStream = 1006,
        FtpStoreInvalidCommunicationStream = 1016,
        FtpRetrieveInvalidStream = 1017,
        FtpRetrieveInvalidUserStream = 1018,
        FtpRetrieveInvalidCommunicationStream = 1019,
    }

    /// <summary>
    /// Serial bit rates; each value is the rate itself and equals its SrBaudRate twin.
    /// </summary>
    public enum SerialBaudRate
    {
        BaudRate9600 = 9600,
        BaudRate19200 = 19200,
        BaudRate38400 = 38400,
        BaudRate57600 = 57600,
        BaudRate115200 = 115200,
    }

    /// <summary>
    /// Serial data bits; equal to the SrDataBit twin.
    /// </summary>
    public enum SerialDataBit
    {
        DataBit7 = 7,
        DataBit8 = 8,
    }

    /// <summary>
    /// Serial parity; equal to the SrParity twin.
    /// </summary>
    public enum SerialParity
    {
        None = 0,
        Odd = 1,
        Even = 2,
    }

    /// <summary>
    /// Serial stop bits; equal to the SrStopBit twin.
    /// </summary>
    public enum SerialStopBit
    {
        StopBit1 = 1,
    }

    /// <summary>
    /// The handshake command set SerialRequestClient uses: the value indexes its command arrays.
    /// </summary>
    public enum SerialConnectMode
    {
        /// <summary>The plain command set.</summary>
        Normal = 0,
        /// <summary>The command set whose commands begin with ESC "%".</summary>
        Extended = 1,
    }
}
