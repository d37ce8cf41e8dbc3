using RALMEDEX.DASLib.Source;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RALMEDEX.DASLib.Connection
{
    public class EthernetConnection : IConnection, IDisposable
    {
        protected Socket sock;
        protected string Connect_String;
        private bool disposed;
        public bool connected;

        private readonly int _beginSize;
        private readonly int _beginBytes;
        private readonly DateTime _beginStart = DateTime.MinValue;
        private readonly DateTime _beginReceive = DateTime.MinValue;

        /// <summary>
        /// GetConnectionData returns a string that specifies the configuration for this Connection object.
        /// </summary>
        /// <returns></returns>
        public string GetConnectionData()
        {
            try
            {
                // Returns "" when there is no socket or when either endpoint is unavailable, for
                // example before a connect completes.
                if (sock == null)
                {
                    return "";
                }
                // Formats as "local: a.b.c.d:p, Remote: w.x.y.z:q".
                return string.Format("local: {0}, Remote: {1}", sock.LocalEndPoint.ToString(), sock.RemoteEndPoint.ToString());
            }
            catch (Exception)
            {

            }
            return "";
        }

        /// <summary>
        /// Connected will return whether or not this unit is currently connected.
        /// </summary>
        public bool Connected => (sock != null && sock.Connected);

        /// <summary>
        /// ConnectString gets the connection string that was passed in when the connection was made.
        /// </summary>
        public string ConnectString => Connect_String;

        /// <summary>
        /// OnDisconnected is an event that will get fired when the unit is disconnected.
        /// </summary>
        public event EventHandler OnDisconnected;

        /// <summary>
        /// Flags gets or sets the flags to be used in socket calls/
        /// </summary>
        public SocketFlags Flags { get; set; }

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public EthernetConnection()
        {
            disposed = false;
        }

        /// <summary>
        /// Creates an Ethernet Connection object from an already existing socket.
        /// </summary>
        /// <param name="_sock"></param>
        protected EthernetConnection(Socket _sock)
        {
            disposed = false;
            sock = _sock;
        }

        /// <summary>
        /// Finalizer for this resource.
        /// </summary>
        ~EthernetConnection()
        {
            Dispose(false);
        }

        /// <summary>
        /// Implementation IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of this object.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The socket is released only on an explicit Dispose; the finalizer path just marks
            // the object disposed.
            if (!disposed)
            {
                if (disposing)
                {
                    try
                    {
                        if (sock != null)
                        {
                            RALMEDEX.Utilities.Logging.APILogger.Log("sock.Disconnect() - during dispose", ConnectString);
                            // The order is shutdown, a short pause so pending data can drain,
                            // disconnect, then close; any exception is swallowed so Dispose never
                            // throws.
                            sock.Shutdown(SocketShutdown.Both);
                            Thread.Sleep(100);
                            sock.Disconnect(false);
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        sock?.Close();
                        sock = null;
                    }
                }
            }
            disposed = true;
        }

        /// <summary>
        /// Create will configure the connection object for the specified connection string.
        /// </summary>
        /// <param name="ConnectString"></param>
        public void Create(string ConnectString)
        {
            // Each call replaces the socket, so Create must run before any Begin*, Bind or Listen
            // call, which all throw while sock is null.
            sock?.Close();
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            /*
             The following will try to detect dead connections and clean them up.
             */

            sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);

            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

            // The keep-alive block is three consecutive 4-byte uints (on flag, idle time, retry
            // interval), 12 bytes in total, in the layout IOControlCode.KeepAliveValues expects.
            byte[] inOptionValues = new byte[sizeof(uint) * 3];// uint, timeout, interval 
            bool on = true;
            // With 2000 ms idle and 1000 ms between unanswered probes, a dead peer is noticed
            // within a few seconds rather than the system default of hours.
            uint keepAliveTimeout = 2000; //after timeout, start sending keepalive messages
            uint keepAliveInterval = 1000; //if no response to keep alive, try again after interval miliseonds
            // Offsets are 0, 4 and 8; the flag is written as 1 or 0, not as a bool byte.
            BitConverter.GetBytes((uint)(on ? 1 : 0)).CopyTo(inOptionValues, 0);
            BitConverter.GetBytes(keepAliveTimeout).CopyTo(inOptionValues, sizeof(uint));
            BitConverter.GetBytes(keepAliveInterval).CopyTo(inOptionValues, sizeof(uint) * 2);
            // Applies the per-socket keep-alive timing; without it the KeepAlive option above uses
            // the system-wide defaults.
            sock.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);

            RALMEDEX.Utilities.Logging.APILogger.LogString(string.Format("KeepAlive : {0} Timeout {1} ms Interval {2} ms",
                on, keepAliveTimeout, keepAliveInterval));

            Connect_String = ConnectString;
        }

        /// <summary>
        /// BeginConnect will start the connection process.
        /// </summary>
        /// <param name="cb"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IAsyncResult BeginConnect(AsyncCallback cb, object state)
        {
            if (sock == null)
            {
                // Create must have been called first.
                throw new Exception(DASResource.Strings.EthernetConnection_BeginConnect_Err3);
            }

            if (string.IsNullOrEmpty(Connect_String))
            {
                throw new Exception(DASResource.Strings.EthernetConnection_BeginConnect_Err1);
            }

            // The connect string must be exactly "host:port"; any other number of colons, such as
            // an IPv6 literal, is rejected.
            string[] split_data = Connect_String.Split(':');
            if (split_data.Length != 2)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_BeginConnect_Err2);
            }

            int Port = 0;
            // A non-numeric port is rejected here; a numeric port outside the valid range is left
            // to Socket.BeginConnect to reject.
            if (!int.TryParse(split_data[1], out Port))
            {
                throw new Exception(DASResource.Strings.EthernetConnection_BeginConnect_Err4);
            }

            // The host part may be a name or an address; resolution is done by
            // Socket.BeginConnect.
            return sock.BeginConnect(split_data[0], Port, new AsyncCallback(cb.Invoke), state);
        }

        /// <summary>
        /// End Connect will end the connection process.
        /// </summary>
        /// <param name="ar"></param>
        public void EndConnect(IAsyncResult ar)
        {
            if (sock == null)
            {
                RALMEDEX.Utilities.Logging.APILogger.Log("EthernetConnection::EndConnect socket is not created");
                throw new Exception(DASResource.Strings.EthernetConnection_EndConnect_Err1);
            }
            
            sock.EndConnect(ar);
            RALMEDEX.Utilities.Logging.APILogger.Log("Successfully connected local: " + sock.LocalEndPoint.ToString() + " remote: " + sock.RemoteEndPoint.ToString());
            connected = true;
        }

        /// <summary>
        /// BeginDisconnect will start the disconnection process.
        /// </summary>
        /// <param name="reuseSocket"></param>
        /// <param name="cb"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IAsyncResult BeginDisconnect(bool reuseSocket, AsyncCallback cb, object state)
        {
            RALMEDEX.Utilities.Logging.APILogger.Log("BeginDisconnect", ConnectString);
            if (sock == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_BeginDisconnect_Err1);
            }
            // cb is not checked, so a null callback fails when cb.Invoke is bound.
            return sock.BeginDisconnect(reuseSocket, new AsyncCallback(cb.Invoke), state);

        }

        /// <summary>
        /// EndDisconnect will end the disconnect process.
        /// </summary>
        /// <param name="asyncResult"></param>
        public void EndDisconnect(IAsyncResult asyncResult)
        {
            RALMEDEX.Utilities.Logging.APILogger.Log("EndDisconnect()", ConnectString);
            if (sock == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_EndDisconnect_Err1);
            }
            sock.EndDisconnect(asyncResult);
            OnDisconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// BeginAccept will start the async process of accepting connections.
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            if (sock == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_BeginAccept_Err1);
            }
            return sock.BeginAccept(callback, state);
        }

        /// <summary>
        /// EndAccept will complete the connection process and return a connection object.
        /// </summary>
        /// <param name="asyncResult"></param>
        /// <returns></returns>
        public IConnection EndAccept(IAsyncResult asyncResult)
        {
            if (sock == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_EndAccept_Err1);
            }
            // The accepted socket is wrapped without Create, so it has no connect string and no
            // keep-alive settings from this class.
            return new EthernetConnection(sock.EndAccept(asyncResult));
        }

        /// <summary>
        /// Bind will bind this connection a specified port for receiving connections.
        /// </summary>
        /// <param name="port"></param>
        public void Bind(int port)
        {
            if (sock == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_Bind_Err1);
            }
            IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            // Prefers the first IPv4 address of this host, because the socket is created as
            // InterNetwork; it falls back to every IPv4 interface if the host has none.
            IPAddress local = Array.Find(addresses, x => x.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Any;
            IPEndPoint addr = new IPEndPoint(local, port);
            sock.Bind(addr);
        }

        /// <summary>
        /// Listen will start this connection listening for new connection requests.
        /// </summary>
        /// <param name="backlog"></param>
        public void Listen(int backlog)
        {
            if (sock == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_Listen_Err1);
            }

            sock.Listen(backlog);
        }

        /// <summary>
        /// BeginSend will send data to the connected unit.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="cb"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback cb, object state)
        {
            if (sock == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_BeginSend_Err1);
            }
            // A callback is required here, unlike BeginAccept, which passes its callback through
            // unchecked.
            if (cb == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_BeginSend_Err2);
            }

            // Flags is applied to every send and receive; it defaults to SocketFlags.None.
            return sock.BeginSend(buffer, offset, size, Flags, new AsyncCallback(cb.Invoke), state);
        }

        /// <summary>
        /// EndSend will complete the send async called.
        /// </summary>
        /// <param name="ar"></param>
        /// <returns></returns>
        public int EndSend(IAsyncResult ar)
        {
            if (sock == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_EndSend_Err1);
            }

            try
            {
                return sock.EndSend(ar);
            }
            catch (Exception e)
            {
                // After a failed send the socket is closed and dropped, so every later call on this
                // object throws or returns 0 until Create runs again.
                sock?.Close();
                sock = null;
                // Rethrowing with "throw e" resets the stack trace to this point.
                throw e;
            }
        }

        /// <summary>
        /// BeingReceive will start waiting for receiving data from the unit.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="cb"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback cb, object state)
        {
            if (sock == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_BeginReceive_Err1);
            }
            if (cb == null)
            {
                throw new Exception(DASResource.Strings.EthernetConnection_BeginReceive_Err2);
            }
            return sock.BeginReceive(buffer, offset, size, Flags, new AsyncCallback(cb.Invoke), state);
        }

        /// <summary>
        /// EndReceive will return the end of the recieve call.
        /// </summary>
        /// <param name="ar"></param>
        /// <returns></returns>
        public int EndReceive(IAsyncResult ar)
        {
            // A dropped socket reports 0 bytes, the same value as a graceful close by the peer, so
            // callers treat both as a disconnect.
            if (sock == null)
            {
                return 0;
            }
            return sock.EndReceive(ar);
        }
    }
}
