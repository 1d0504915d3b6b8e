using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// Splits received bytes into frames. A frame starts with a registered header and ends with
    /// one of that header's terminators; the header 0xFF stands for "no header", so such a frame
    /// starts at the first unread byte. With UseFormatLength a block of FormatLengthBlockSize ASCII
    /// digits follows the header, and with UseCheckSum a block of CheckSumBlockSize bytes stands
    /// before the terminator. RegisterBuffer and ReadBuffer are called from different threads, so
    /// every member takes _lock.
    /// </summary>
    internal class CommunicationReader
    {
        /// <summary>
        /// Default digits of the length block.
        /// </summary>
        private const int DEFAULT_FORMAT_LENGTH_BLOCK_SIZE = 4;

        /// <summary>
        /// Default bytes of the checksum block.
        /// </summary>
        private const int DEFAULT_CHECKSUM_BLOCK_SIZE = 2;

        /// <summary>
        /// Default longest frame; a frame that reaches it without its terminator is handed out.
        /// </summary>
        private const int DEFAULT_MAX_DATA_LENGTH = 65536;

        /// <summary>
        /// Bytes asked of the stream by one read in ReadStream.
        /// </summary>
        private const int READ_SIZE = 1024;

        private const byte NO_HEADER = 0xFF;

        private readonly object _lock = new object();
        private readonly List<KeyValuePair<byte[], byte[]>> _headerTerminators = new List<KeyValuePair<byte[], byte[]>>();
        private readonly List<byte> _buffer = new List<byte>();

        public CommunicationReader()
        {
            FormatLengthBlockSize = DEFAULT_FORMAT_LENGTH_BLOCK_SIZE;
            CheckSumBlockSize = DEFAULT_CHECKSUM_BLOCK_SIZE;
            MaxDataLength = DEFAULT_MAX_DATA_LENGTH;
        }

        public bool UseFormatLength { get; set; }

        public int FormatLengthBlockSize { get; set; }

        public bool UseCheckSum { get; set; }

        public int CheckSumBlockSize { get; set; }

        public int MaxDataLength { get; set; }

        /// <summary>
        /// True while a whole frame waits: the one ReadBuffer would hand out. The bytes of an
        /// unfinished frame alone do not count.
        /// </summary>
        public bool BufferAvailable
        {
            get
            {
                lock (_lock)
                {
                    int start, bodyStart, bodyEnd, end;
                    return FindFrame(_buffer.ToArray(), _buffer.Count, out start, out bodyStart, out bodyEnd, out end);
                }
            }
        }

        public void AddHeaderTerminator(byte[] header, byte[] terminator)
        {
            lock (_lock)
            {
                _headerTerminators.Add(new KeyValuePair<byte[], byte[]>(header, terminator));
            }
        }

        public void CleanHeaderTermiators()
        {
            lock (_lock)
            {
                _headerTerminators.Clear();
            }
        }

        /// <summary>
        /// Keeps the first size bytes of buffer for ReadBuffer.
        /// </summary>
        public CommunicationResult RegisterBuffer(byte[] buffer, int size)
        {
            lock (_lock)
            {
                _buffer.AddRange(buffer.Take(size));
            }
            return CommunicationResult.Success;
        }

        /// <summary>
        /// Hands out the next whole frame, header and terminator included. False when none is
        /// there yet; the bytes of an unfinished frame stay for the next call.
        /// </summary>
        public bool ReadBuffer(out byte[] data)
        {
            lock (_lock)
            {
                data = null;
                byte[] buffer = _buffer.ToArray();
                int start, bodyStart, bodyEnd, end;
                bool found = FindFrame(buffer, buffer.Length, out start, out bodyStart, out bodyEnd, out end);
                // Bytes before the frame belong to no registered pair and are dropped.
                _buffer.RemoveRange(0, found ? end : start);
                if (found)
                {
                    data = new byte[end - start];
                    Array.Copy(buffer, start, data, 0, data.Length);
                }
                return found;
            }
        }

        /// <summary>
        /// Reads one frame: a buffered one first, else the stream is read (with its own
        /// ReadTimeout) until a frame is whole.
        /// </summary>
        public CommunicationResult ReadStream(Stream stream, out byte[] data)
        {
            byte[] frame = null;
            CommunicationResult result = Fill(stream, () => ReadBuffer(out frame) ? 0 : READ_SIZE);
            data = frame;
            return result;
        }

        /// <summary>
        /// Reads exactly expectedSize bytes, without framing.
        /// </summary>
        public CommunicationResult ReadStream(Stream stream, out byte[] data, int expectedSize)
        {
            byte[] block = null;
            CommunicationResult result = Fill(stream, () =>
            {
                lock (_lock)
                {
                    int missing = expectedSize - _buffer.Count;
                    if (missing <= 0)
                    {
                        block = _buffer.GetRange(0, expectedSize).ToArray();
                        _buffer.RemoveRange(0, expectedSize);
                    }
                    return missing;
                }
            });
            data = block;
            return result;
        }

        /// <summary>
        /// Cuts the first frame in data down to its payload: header, length block, checksum block
        /// and terminator are removed. Without a whole frame the result is empty.
        /// </summary>
        public byte[] GetRawData(byte[] data, int size)
        {
            lock (_lock)
            {
                int start, bodyStart, bodyEnd, end;
                if (!FindFrame(data, size, out start, out bodyStart, out bodyEnd, out end))
                {
                    return new byte[0];
                }
                byte[] raw = new byte[bodyEnd - bodyStart];
                Array.Copy(data, bodyStart, raw, 0, raw.Length);
                return raw;
            }
        }

        /// <summary>
        /// Drops every unread byte.
        /// </summary>
        public void CleanBuffers()
        {
            lock (_lock)
            {
                _buffer.Clear();
            }
        }

        /// <summary>
        /// Registers what the stream gives until missing() is 0 or less; missing tells how many
        /// more bytes are wanted. A timed out read gives Timeout, or the code of the socket error
        /// inside it.
        /// </summary>
        private CommunicationResult Fill(Stream stream, Func<int> missing)
        {
            if (stream == null)
            {
                return CommunicationResult.Closed;
            }
            byte[] chunk = new byte[READ_SIZE];
            try
            {
                int wanted;
                while ((wanted = missing()) > 0)
                {
                    int read = stream.Read(chunk, 0, Math.Min(chunk.Length, wanted));
                    if (read == 0)
                    {
                        return CommunicationResult.Closed;
                    }
                    RegisterBuffer(chunk, read);
                }
                return CommunicationResult.Success;
            }
            catch (IOException e)
            {
                SocketException socketException = e.InnerException as SocketException;
                return socketException != null ? new CommunicationResult((int)socketException.SocketErrorCode) : CommunicationResult.Timeout;
            }
            catch (TimeoutException)
            {
                return CommunicationResult.Timeout;
            }
            catch (ObjectDisposedException)
            {
                return CommunicationResult.Closed;
            }
        }

        /// <summary>
        /// Finds the first whole frame in buffer[0..count): it starts at start, its payload is
        /// [bodyStart, bodyEnd) and it ends before end. Bytes before start match no pair. The
        /// length block counts the payload bytes alone, so a terminator byte inside them does not
        /// end the frame.
        /// </summary>
        private bool FindFrame(byte[] buffer, int count, out int start, out int bodyStart, out int bodyEnd, out int end)
        {
            bodyStart = bodyEnd = end = 0;
            for (start = 0; start < count; start++)
            {
                List<byte[]> terminators = new List<byte[]>();
                int headerLength = 0;
                foreach (KeyValuePair<byte[], byte[]> pair in _headerTerminators)
                {
                    if (IsNoHeader(pair.Key) || !Matches(buffer, start, count, pair.Key))
                    {
                        continue;
                    }
                    if (pair.Key.Length > headerLength)
                    {
                        terminators.Clear();
                        headerLength = pair.Key.Length;
                    }
                    if (pair.Key.Length == headerLength)
                    {
                        terminators.Add(pair.Value);
                    }
                }
                if (headerLength == 0)
                {
                    terminators.AddRange(_headerTerminators.Where(pair => IsNoHeader(pair.Key)).Select(pair => pair.Value));
                }
                if (terminators.Count == 0)
                {
                    // A header begun at the end of the bytes may still be completed by the next read.
                    int at = start;
                    if (_headerTerminators.Any(pair => IsPrefix(buffer, at, count, pair.Key)))
                    {
                        return false;
                    }
                    continue;
                }

                bodyStart = start + headerLength;
                int checkSumSize = UseCheckSum ? CheckSumBlockSize : 0;
                int searchFrom = bodyStart;
                if (UseFormatLength)
                {
                    if (count - bodyStart < FormatLengthBlockSize)
                    {
                        return false;
                    }
                    int length;
                    string digits = System.Text.Encoding.ASCII.GetString(buffer, bodyStart, FormatLengthBlockSize);
                    bodyStart += FormatLengthBlockSize;
                    searchFrom = bodyStart;
                    if (int.TryParse(digits, out length))
                    {
                        searchFrom += length + checkSumSize;
                    }
                }

                int limit = Math.Min(count, start + MaxDataLength);
                for (int i = searchFrom; i < limit; i++)
                {
                    foreach (byte[] terminator in terminators)
                    {
                        if (Matches(buffer, i, count, terminator))
                        {
                            bodyEnd = Math.Max(bodyStart, i - checkSumSize);
                            end = i + terminator.Length;
                            return true;
                        }
                    }
                }
                if (count - start >= MaxDataLength)
                {
                    bodyEnd = end = start + MaxDataLength;
                    return true;
                }
                return false;
            }
            return false;
        }

        private static bool IsNoHeader(byte[] header)
        {
            return header.Length == 1 && header[0] == NO_HEADER;
        }

        private static bool Matches(byte[] buffer, int index, int count, byte[] pattern)
        {
            if (count - index < pattern.Length)
            {
                return false;
            }
            for (int i = 0; i < pattern.Length; i++)
            {
                if (buffer[index + i] != pattern[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsPrefix(byte[] buffer, int index, int count, byte[] pattern)
        {
            return count - index < pattern.Length && pattern.Take(count - index).SequenceEqual(buffer.Skip(index).Take(count - index));
        }
    }
}
