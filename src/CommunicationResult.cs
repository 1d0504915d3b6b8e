using System;
using System.Globalization;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// The outcome of a communication call: an error code, 0 on success, and an optional message.
    /// It converts to true on success, so callers write <c>if (result)</c> and <c>!result</c>.
    /// </summary>
    public struct CommunicationResult : IEquatable<CommunicationResult>
    {
        /// <summary>
        /// The code of OpenFailed, for results that carry their own message.
        /// </summary>
        public const int OpenFailedErrorCode = 3;

        public static readonly CommunicationResult Success = new CommunicationResult(0);
        public static readonly CommunicationResult AlreadyOpen = new CommunicationResult(1);
        public static readonly CommunicationResult Closed = new CommunicationResult(2);
        public static readonly CommunicationResult OpenFailed = new CommunicationResult(OpenFailedErrorCode);
        public static readonly CommunicationResult Timeout = new CommunicationResult(4);
        public static readonly CommunicationResult SendFailed = new CommunicationResult(5);
        public static readonly CommunicationResult ReceiveFailed = new CommunicationResult(6);
        public static readonly CommunicationResult HeadFailed = new CommunicationResult(7);

        /// <summary>
        /// The socket error code for "timed out" (SocketError.TimedOut).
        /// </summary>
        public static readonly CommunicationResult Timeout_ = new CommunicationResult(10060);

        private readonly int _errorCode;
        private readonly string _message;

        public CommunicationResult(int errorCode)
            : this(errorCode, null)
        {
        }

        public CommunicationResult(int errorCode, string message)
        {
            _errorCode = errorCode;
            _message = message;
        }

        public int ErrorCode
        {
            get { return _errorCode; }
        }

        /// <summary>
        /// True when the code is 0.
        /// </summary>
        public bool Result
        {
            get { return _errorCode == 0; }
        }

        /// <summary>
        /// One line for the log: the code, and the message where there is one.
        /// </summary>
        public string GetDebugInfo()
        {
            if (string.IsNullOrEmpty(_message))
            {
                return string.Format(CultureInfo.InvariantCulture, "CommunicationResult: error code {0}", _errorCode);
            }
            return string.Format(CultureInfo.InvariantCulture, "CommunicationResult: error code {0}, {1}", _errorCode, _message);
        }

        public static implicit operator bool(CommunicationResult result)
        {
            return result.Result;
        }

        public static explicit operator int(CommunicationResult result)
        {
            return result._errorCode;
        }

        public static bool operator ==(CommunicationResult left, CommunicationResult right)
        {
            return left._errorCode == right._errorCode;
        }

        public static bool operator !=(CommunicationResult left, CommunicationResult right)
        {
            return left._errorCode != right._errorCode;
        }

        public bool Equals(CommunicationResult other)
        {
            return _errorCode == other._errorCode;
        }

        public override bool Equals(object obj)
        {
            return obj is CommunicationResult && Equals((CommunicationResult)obj);
        }

        public override int GetHashCode()
        {
            return _errorCode;
        }
    }
}
