// ScopeStandIn: the HiSLIP (IVI-6.1) server side of the stand-in oscilloscope. It binds 127.0.0.1
// only, serves the synchronous and asynchronous channels, and hands each whole message to the Scope.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ivi.Visa;

namespace ScopeStandIn
{
    public class HislipServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly object _lockOwnerGuard = new object();
        private int _nextSessionId;
        private int _lockOwner = -1;

        public Scope Scope { get; private set; }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public string ResourceName { get { return "TCPIP0::127.0.0.1::hislip0," + Port + "::INSTR"; } }

        public HislipServer(string model, int port = 0)
        {
            Scope = new Scope(model);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "HiSLIP accept" }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "HiSLIP connection" }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            int sessionId = -1;
            try
            {
                NetworkStream stream = client.GetStream();
                HislipMessage first = HislipMessage.ReadFrom(stream);
                if (first == null)
                    return;
                if (first.Type == HislipType.Initialize)
                {
                    sessionId = Interlocked.Increment(ref _nextSessionId) & 0xFFFF;
                    new HislipMessage(HislipType.InitializeResponse, 0, 0x01000000u | (uint)sessionId).WriteTo(stream);
                    ServeSynchronous(stream);
                }
                else if (first.Type == HislipType.AsyncInitialize)
                {
                    sessionId = (int)first.Parameter;
                    new HislipMessage(HislipType.AsyncInitializeResponse, 0, ('Z' << 8) | 'L').WriteTo(stream);
                    ServeAsynchronous(stream, sessionId);
                }
                else
                {
                    new HislipMessage(HislipType.FatalError, 1, 0, System.Text.Encoding.ASCII.GetBytes("Initialize expected")).WriteTo(stream);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (_lockOwnerGuard)
                    if (_lockOwner == sessionId)
                        _lockOwner = -1;
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        private void ServeSynchronous(NetworkStream stream)
        {
            MemoryStream input = new MemoryStream();
            HislipMessage message;
            while ((message = HislipMessage.ReadFrom(stream)) != null)
            {
                switch (message.Type)
                {
                    case HislipType.Data:
                    case HislipType.DataEnd:
                        input.Write(message.Payload, 0, message.Payload.Length);
                        if (message.Type == HislipType.DataEnd)
                        {
                            byte[] reply = Scope.Execute(input.ToArray());
                            input.SetLength(0);
                            if (reply != null)
                                new HislipMessage(HislipType.DataEnd, 0, message.Parameter, reply).WriteTo(stream);
                        }
                        break;
                    case HislipType.DeviceClearComplete:
                        input.SetLength(0);
                        new HislipMessage(HislipType.DeviceClearAcknowledge, message.Control, 0).WriteTo(stream);
                        break;
                }
            }
        }

        /// <summary>
        /// Only AsyncDeviceClear and AsyncLock get an answer here. Other asynchronous messages,
        /// such as AsyncStatusQuery or AsyncMaximumMessageSize, are read and dropped without a
        /// reply, whereas a HiSLIP server answers them.
        /// </summary>
        private void ServeAsynchronous(NetworkStream stream, int sessionId)
        {
            HislipMessage message;
            while ((message = HislipMessage.ReadFrom(stream)) != null)
            {
                switch (message.Type)
                {
                    case HislipType.AsyncDeviceClear:
                        new HislipMessage(HislipType.AsyncDeviceClearAcknowledge, 0, 0).WriteTo(stream);
                        break;
                    case HislipType.AsyncLock:
                        // A lock is granted or refused at once, and the timeout in the request's
                        // parameter and the shared-lock key in its payload are ignored. HiSLIP
                        // lets a request wait up to that timeout and grants shared locks. The
                        // reply here is 1 for success, 0 for a request held by another session,
                        // and 3 for a release this session does not hold.
                        byte granted;
                        lock (_lockOwnerGuard)
                        {
                            if (message.Control == 1)
                            {
                                granted = (byte)(_lockOwner == -1 || _lockOwner == sessionId ? 1 : 0);
                                if (granted == 1)
                                    _lockOwner = sessionId;
                            }
                            else
                            {
                                granted = (byte)(_lockOwner == sessionId ? 1 : 3);
                                if (granted == 1)
                                    _lockOwner = -1;
                            }
                        }
                        new HislipMessage(HislipType.AsyncLockResponse, granted, 0).WriteTo(stream);
                        break;
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
                foreach (TcpClient client in _clients.ToArray())
                    client.Close();
            Scope.Dispose();
        }
    }
}
