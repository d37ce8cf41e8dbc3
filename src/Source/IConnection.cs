using System;

namespace RALMEDEX.DASLib.Source
{
    /// <summary>
    /// IConnection is a connection to a data-acquisition unit.
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// GetConnectionData returns a string that specifies the configuration for this Connection object.
        /// </summary>
        string GetConnectionData();

        /// <summary>
        /// Connected will return whether or not this unit is currently connected.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// ConnectString gets the connection string that was passed in when the connection was made.
        /// </summary>
        string ConnectString { get; }

        /// <summary>
        /// OnDisconnected is an event that will get fired when the unit is disconnected.
        /// </summary>
        event EventHandler OnDisconnected;

        /// <summary>
        /// Create will configure the connection object for the specified connection string.
        /// </summary>
        void Create(string ConnectString);

        /// <summary>
        /// BeginConnect will start the connection process.
        /// </summary>
        IAsyncResult BeginConnect(AsyncCallback cb, object state);

        /// <summary>
        /// End Connect will end the connection process.
        /// </summary>
        void EndConnect(IAsyncResult ar);

        /// <summary>
        /// BeginDisconnect will start the disconnection process.
        /// </summary>
        IAsyncResult BeginDisconnect(bool reuseSocket, AsyncCallback cb, object state);

        /// <summary>
        /// EndDisconnect will end the disconnect process.
        /// </summary>
        void EndDisconnect(IAsyncResult asyncResult);

        /// <summary>
        /// BeginAccept will start the async process of accepting connections.
        /// </summary>
        IAsyncResult BeginAccept(AsyncCallback callback, object state);

        /// <summary>
        /// EndAccept will complete the connection process and return a connection object.
        /// </summary>
        IConnection EndAccept(IAsyncResult asyncResult);

        /// <summary>
        /// Bind will bind this connection a specified port for receiving connections.
        /// </summary>
        void Bind(int port);

        /// <summary>
        /// Listen will start this connection listening for new connection requests.
        /// </summary>
        void Listen(int backlog);

        /// <summary>
        /// BeginSend will send data to the connected unit.
        /// </summary>
        IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback cb, object state);

        /// <summary>
        /// EndSend will complete the send async called.
        /// </summary>
        int EndSend(IAsyncResult ar);

        /// <summary>
        /// BeginReceive will start waiting for receiving data from the unit.
        /// </summary>
        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback cb, object state);

        /// <summary>
        /// EndReceive will return the end of the receive call.
        /// </summary>
        int EndReceive(IAsyncResult ar);
    }
}
