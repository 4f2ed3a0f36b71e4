// Ivi.Visa: our own small replacement of the IVI VISA.NET shared components, which no package
// registry serves. It holds only the members Zalrotor.Oscilloscope calls, and it talks to
// instruments for real over HiSLIP (IVI-6.1): TCPIP[board]::host::hislip0[,port]::INSTR resources.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ivi.Visa
{
    public enum HardwareInterfaceType { Gpib = 1, Serial = 4, Asrl = Serial, Tcp = 6, Usb = 7 }

    public enum SerialTerminationMethod { None, TerminationCharacter }

    [Flags]
    public enum IOBuffers { Read = 1, Write = 2 }

    public enum ReadStatus { Unknown, EndReceived, TerminationCharacterEncountered, MaximumCountReached }

    public class IOTimeoutException : Exception
    {
        public IOTimeoutException(string message) : base(message) { }
    }

    public interface IMessageBasedRawIO
    {
        void Write(string buffer);
        byte[] Read();
        byte[] Read(long count);
        void Read(byte[] buffer, long index, long count, out long actualCount, out ReadStatus readStatus);
        string ReadString();
        string ReadString(long count);
    }

    public interface IMessageBasedFormattedIO
    {
        int ReadBufferSize { get; set; }
        void WriteLine();
        void WriteLine(string data);
        string ReadString();
        string ReadLine();
        long ReadInt64();
    }

    public interface IMessageBasedSession : IDisposable
    {
        IMessageBasedRawIO RawIO { get; }
        IMessageBasedFormattedIO FormattedIO { get; }
        int TimeoutMilliseconds { get; set; }
        HardwareInterfaceType HardwareInterfaceType { get; }
        string ResourceClass { get; }
        string ResourceName { get; }
        byte TerminationCharacter { get; set; }
        bool TerminationCharacterEnabled { get; set; }
        void Clear();
        string LockResource(int timeoutMilliseconds, string sharedKey);
        void UnlockResource();
    }

    public interface ISerialSession : IMessageBasedSession
    {
        SerialTerminationMethod ReadTermination { get; set; }
        SerialTerminationMethod WriteTermination { get; set; }
        bool SendEndEnabled { get; set; }
        void Flush(IOBuffers buffers, bool discard);
    }

    public static class GlobalResourceManager
    {
        private static readonly Regex HislipResource = new Regex(
            @"^TCPIP\d*::([^:]+)::(hislip\d+)(?:,(\d+))?::INSTR$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The IVI VISA.NET resource manager opens any resource the installed VISA can reach, such
        /// as GPIB, USB, serial or socket resources. This one accepts only HiSLIP names and throws
        /// ArgumentException for the rest. With no port in the name it uses 4880, the registered
        /// HiSLIP port.
        /// </summary>
        public static IMessageBasedSession Open(string resourceName)
        {
            Match m = HislipResource.Match(resourceName ?? "");
            if (!m.Success)
            {
                throw new ArgumentException("This Ivi.Visa replacement opens only HiSLIP resources, " +
                    "TCPIP[board]::host::hislip0[,port]::INSTR; it cannot open \"" + resourceName + "\".", "resourceName");
            }
            int port = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 4880;
            return new HislipSession(resourceName, m.Groups[1].Value, port, m.Groups[2].Value);
        }
    }

    /// <summary>A HiSLIP session: the synchronous channel carries the messages, the asynchronous one clear and lock.</summary>
    internal class HislipSession : IMessageBasedSession, IMessageBasedRawIO, IMessageBasedFormattedIO
    {
        private const uint FirstMessageId = 0xFFFFFF00;
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        private readonly TcpClient _sync, _async;
        private readonly NetworkStream _syncStream, _asyncStream;
        private readonly BlockingCollection<HislipMessage> _incoming = new BlockingCollection<HislipMessage>();
        private byte[] _pending = new byte[0];
        private int _pendingOffset;
        private bool _endPending;
        private bool _rmtDelivered;
        private uint _messageId = FirstMessageId - 2;

        public HislipSession(string resourceName, string host, int port, string subAddress)
        {
            ResourceName = resourceName;
            TimeoutMilliseconds = 2000;
            TerminationCharacter = 0x0A;
            // ReadBufferSize is only stored here and nothing in this session reads it, whereas
            // VISA.NET formatted I/O uses it as the size of its read buffer.
            ReadBufferSize = 4096;

            _sync = new TcpClient(host, port) { NoDelay = true };
            _syncStream = _sync.GetStream();
            new HislipMessage(HislipType.Initialize, 0, 0x01000000u | ('Z' << 8) | 'L', Latin1.GetBytes(subAddress)).WriteTo(_syncStream);
            HislipMessage response = Expect(HislipMessage.ReadFrom(_syncStream), HislipType.InitializeResponse);
            uint sessionId = response.Parameter & 0xFFFF;

            _async = new TcpClient(host, port) { NoDelay = true };
            _asyncStream = _async.GetStream();
            new HislipMessage(HislipType.AsyncInitialize, 0, sessionId).WriteTo(_asyncStream);
            Expect(HislipMessage.ReadFrom(_asyncStream), HislipType.AsyncInitializeResponse);

            new Thread(ReceiveSync) { IsBackground = true, Name = "HiSLIP " + resourceName }.Start();
        }

        public IMessageBasedRawIO RawIO { get { return this; } }
        public IMessageBasedFormattedIO FormattedIO { get { return this; } }
        public int TimeoutMilliseconds { get; set; }
        public HardwareInterfaceType HardwareInterfaceType { get { return HardwareInterfaceType.Tcp; } }
        public string ResourceClass { get { return "INSTR"; } }
        public string ResourceName { get; private set; }
        public byte TerminationCharacter { get; set; }
        public bool TerminationCharacterEnabled { get; set; }
        public int ReadBufferSize { get; set; }

        private static HislipMessage Expect(HislipMessage message, HislipType type)
        {
            if (message == null)
                throw new IOException("The instrument closed the HiSLIP connection.");
            if (message.Type == HislipType.Error || message.Type == HislipType.FatalError)
                throw new IOException("HiSLIP " + message.Type + " " + message.Control + ": " + Latin1.GetString(message.Payload));
            if (message.Type != type)
                throw new IOException("Expected HiSLIP " + type + ", received " + message.Type + ".");
            return message;
        }

        private void ReceiveSync()
        {
            try
            {
                HislipMessage message;
                while ((message = HislipMessage.ReadFrom(_syncStream)) != null)
                    _incoming.Add(message);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private HislipMessage Take()
        {
            HislipMessage message;
            if (!_incoming.TryTake(out message, TimeoutMilliseconds))
                throw new IOTimeoutException("No reply from " + ResourceName + " within " + TimeoutMilliseconds + " ms.");
            return message;
        }

        #region writing

        /// <summary>Sends one whole message with END; what is left unread of the previous reply is discarded.</summary>
        private void Send(string data)
        {
            DiscardPending();
            _messageId += 2;
            new HislipMessage(HislipType.DataEnd, (byte)(_rmtDelivered ? 1 : 0), _messageId, Latin1.GetBytes(data)).WriteTo(_syncStream);
            _rmtDelivered = false;
        }

        private void DiscardPending()
        {
            _pending = new byte[0];
            _pendingOffset = 0;
            _endPending = false;
        }

        public void Write(string buffer) { Send(buffer); }
        public void WriteLine() { Send("\n"); }
        public void WriteLine(string data) { Send(data + "\n"); }

        #endregion

        #region reading

        /// <summary>
        /// Reads up to count bytes of the current reply; stops early at END, and at stopByte when it is not -1.
        /// </summary>
        private byte[] Receive(long count, int stopByte, out ReadStatus status)
        {
            long stop;
            while ((stop = stopByte < 0 ? -1 : Array.IndexOf(_pending, (byte)stopByte, _pendingOffset) - _pendingOffset) < 0
                && _pending.Length - _pendingOffset < count && !_endPending)
            {
                HislipMessage message = Take();
                if (message.Type == HislipType.Error || message.Type == HislipType.FatalError)
                    Expect(message, HislipType.Data);
                if ((message.Type == HislipType.Data || message.Type == HislipType.DataEnd) && message.Parameter == _messageId)
                {
                    byte[] joined = new byte[_pending.Length - _pendingOffset + message.Payload.Length];
                    Array.Copy(_pending, _pendingOffset, joined, 0, _pending.Length - _pendingOffset);
                    Array.Copy(message.Payload, 0, joined, _pending.Length - _pendingOffset, message.Payload.Length);
                    _pending = joined;
                    _pendingOffset = 0;
                    _endPending = message.Type == HislipType.DataEnd;
                }
            }
            long take = Math.Min(count, stop >= 0 ? stop + 1 : _pending.Length - _pendingOffset);
            byte[] result = new byte[take];
            Array.Copy(_pending, _pendingOffset, result, 0, take);
            _pendingOffset += (int)take;

            if (_endPending && _pendingOffset == _pending.Length)
            {
                status = ReadStatus.EndReceived;
                _endPending = false;
                _rmtDelivered = true;
            }
            else
            {
                status = stop >= 0 && take == stop + 1 ? ReadStatus.TerminationCharacterEncountered : ReadStatus.MaximumCountReached;
            }
            return result;
        }

        private int TermChar { get { return TerminationCharacterEnabled ? TerminationCharacter : -1; } }

        public byte[] Read(long count)
        {
            ReadStatus status;
            return Receive(count, TermChar, out status);
        }

        public byte[] Read() { return Read(long.MaxValue); }

        public void Read(byte[] buffer, long index, long count, out long actualCount, out ReadStatus readStatus)
        {
            byte[] data = Receive(count, TermChar, out readStatus);
            Array.Copy(data, 0, buffer, index, data.Length);
            actualCount = data.Length;
        }

        public string ReadString(long count) { return Latin1.GetString(Read(count)); }

        public string ReadString() { return ReadString(long.MaxValue); }

        public string ReadLine()
        {
            ReadStatus status;
            return Latin1.GetString(Receive(long.MaxValue, '\n', out status));
        }

        /// <summary>
        /// Reads all that remains of the reply and parses it whole, so any text beside the number
        /// makes long.Parse throw. VISA.NET formatted I/O instead parses the next number and leaves
        /// the rest for later reads.
        /// </summary>
        public long ReadInt64() { return long.Parse(ReadString().Trim()); }

        #endregion

        #region clear and lock

        /// <summary>The HiSLIP device clear: both channels, then MessageIDs start again.</summary>
        public void Clear()
        {
            new HislipMessage(HislipType.AsyncDeviceClear, 0, 0).WriteTo(_asyncStream);
            HislipMessage ack = Expect(HislipMessage.ReadFrom(_asyncStream), HislipType.AsyncDeviceClearAcknowledge);
            new HislipMessage(HislipType.DeviceClearComplete, ack.Control, 0).WriteTo(_syncStream);
            HislipMessage message;
            while ((message = Take()).Type != HislipType.DeviceClearAcknowledge)
                if (message.Type == HislipType.Error || message.Type == HislipType.FatalError)
                    Expect(message, HislipType.DeviceClearAcknowledge);
            DiscardPending();
            _rmtDelivered = false;
            _messageId = FirstMessageId - 2;
        }

        public string LockResource(int timeoutMilliseconds, string sharedKey)
        {
            new HislipMessage(HislipType.AsyncLock, 1, (uint)timeoutMilliseconds, Latin1.GetBytes(sharedKey ?? "")).WriteTo(_asyncStream);
            HislipMessage response = Expect(HislipMessage.ReadFrom(_asyncStream), HislipType.AsyncLockResponse);
            if (response.Control == 0)
                throw new IOTimeoutException("The lock on " + ResourceName + " was not granted within " + timeoutMilliseconds + " ms.");
            if (response.Control != 1)
                throw new IOException("The instrument refused the lock on " + ResourceName + ".");
            return sharedKey;
        }

        public void UnlockResource()
        {
            new HislipMessage(HislipType.AsyncLock, 0, 0).WriteTo(_asyncStream);
            Expect(HislipMessage.ReadFrom(_asyncStream), HislipType.AsyncLockResponse);
        }

        #endregion

        public void Dispose()
        {
            _async.Close();
            _sync.Close();
        }
    }
}
