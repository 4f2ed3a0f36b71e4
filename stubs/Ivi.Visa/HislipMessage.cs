// HiSLIP (IVI-6.1) message framing, shared by the Ivi.Visa replacement (client) and the
// ScopeStandIn (server): a 16-byte header ("HS", type, control, parameter, payload length)
// followed by the payload.
using System;
using System.IO;

namespace Ivi.Visa
{
    internal enum HislipType : byte
    {
        Initialize = 0, InitializeResponse = 1, FatalError = 2, Error = 3, AsyncLock = 4, AsyncLockResponse = 5,
        Data = 6, DataEnd = 7, DeviceClearComplete = 8, DeviceClearAcknowledge = 9,
        AsyncInitialize = 17, AsyncInitializeResponse = 18, AsyncDeviceClear = 19, AsyncDeviceClearAcknowledge = 23
    }

    internal class HislipMessage
    {
        public HislipType Type;
        public byte Control;
        public uint Parameter;
        public byte[] Payload;

        public HislipMessage(HislipType type, byte control, uint parameter, byte[] payload = null)
        {
            Type = type;
            Control = control;
            Parameter = parameter;
            Payload = payload ?? new byte[0];
        }

        public void WriteTo(Stream stream)
        {
            byte[] header = new byte[16];
            header[0] = (byte)'H';
            header[1] = (byte)'S';
            header[2] = (byte)Type;
            header[3] = Control;
            PutBigEndian(header, 4, Parameter, 4);
            PutBigEndian(header, 8, (ulong)Payload.Length, 8);
            lock (stream)
            {
                stream.Write(header, 0, 16);
                stream.Write(Payload, 0, Payload.Length);
                stream.Flush();
            }
        }

        /// <summary>Reads one message; null when the peer has closed the connection.</summary>
        public static HislipMessage ReadFrom(Stream stream)
        {
            byte[] header = ReadExactly(stream, 16);
            if (header == null)
                return null;
            if (header[0] != 'H' || header[1] != 'S')
                throw new IOException("Not a HiSLIP message header.");
            ulong length = 0;
            for (int i = 8; i < 16; i++)
                length = (length << 8) | header[i];
            uint parameter = (uint)header[4] << 24 | (uint)header[5] << 16 | (uint)header[6] << 8 | header[7];
            byte[] payload = ReadExactly(stream, (int)length);
            if (payload == null)
                return null;
            return new HislipMessage((HislipType)header[2], header[3], parameter, payload);
        }

        private static void PutBigEndian(byte[] buffer, int offset, ulong value, int size)
        {
            for (int i = size - 1; i >= 0; i--, value >>= 8)
                buffer[offset + i] = (byte)value;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }
    }
}
