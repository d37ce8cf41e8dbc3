/*
 * xUnit tests for EthernetConnection that pair a client with a listener on this host. Listener,
 * Pair, Send and Receive build the pair and pass each Begin call straight to its End call. Each
 * test uses its own fixed port, so one test's bound port does not clash with another's. The tests
 * check connection state, endpoint strings, trace output, receive flags, disconnect and dispose
 * behaviour, connect-string validation, and the resource messages thrown when calls come too
 * early.
 */
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.DASResource;
using RALMEDEX.DASLib.Source;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace RALMEDEX.DASLib.Tests
{
    public class EthernetConnectionTests
    {
        /// <summary>
        /// BeginSend and BeginReceive throw without a callback, so helpers pass this no-op one.
        /// </summary>
        private static readonly AsyncCallback Done = ar => { };

        private static EthernetConnection Listener(int port)
        {
            EthernetConnection server = new EthernetConnection();
            // An empty connect string is enough for a listener, which only binds and listens with
            // a backlog of one.
            server.Create("");
            server.Bind(port);
            server.Listen(1);
            return server;
        }

        /// <summary>
        /// Pair connects a client to a listener on this host's name and returns both ends.
        /// </summary>
        private static EthernetConnection Pair(int port, out IConnection accepted)
        {
            EthernetConnection server = Listener(port);
            // Accepting is started before the client connects, so EndAccept can complete once it
            // does.
            IAsyncResult accepting = server.BeginAccept(null, null);
            EthernetConnection client = new EthernetConnection();
            client.Create(Dns.GetHostName() + ":" + port);
            // Before a connection is made, the connection data is expected to be empty.
            Assert.Equal("", client.GetConnectionData());
            client.EndConnect(client.BeginConnect(Done, null));
            accepted = server.EndAccept(accepting);
            return client;
        }

        private static string Receive(IConnection connection)
        {
            byte[] buffer = new byte[64];
            // A zero-byte result gives an empty string, which is how a closed peer shows up.
            int n = connection.EndReceive(connection.BeginReceive(buffer, 0, buffer.Length, Done, null));
            return Encoding.ASCII.GetString(buffer, 0, n);
        }

        private static void Send(IConnection connection, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            // The test expects the whole buffer to go out in one send.
            Assert.Equal(data.Length, connection.EndSend(connection.BeginSend(data, 0, data.Length, Done, null)));
        }

        [Fact]
        public void Connect_ReportsConnectionAndEndpoints()
        {
            StringWriter log = new StringWriter();
            // Trace output is captured only while Pair runs, and RemoveAt assumes this listener is
            // still the last one added.
            Trace.Listeners.Add(new TextWriterTraceListener(log));
            EthernetConnection client = Pair(5101, out IConnection accepted);
            Trace.Listeners.RemoveAt(Trace.Listeners.Count - 1);

            Assert.True(client.Connected);
            Assert.True(client.connected);
            Assert.Equal(Dns.GetHostName() + ":5101", client.ConnectString);
            // Example: client data "local: h:50000, Remote: h:5101" loses its "local: " and splits
            // into ends "h:50000" and "h:5101". The accepted end must then report them swapped, as
            // "local: h:5101, Remote: h:50000".
            string[] ends = client.GetConnectionData().Replace("local: ", "").Split(new[] { ", Remote: " }, StringSplitOptions.None);
            Assert.Equal("local: " + ends[1] + ", Remote: " + ends[0], accepted.GetConnectionData());
            Assert.Contains("KeepAlive : True Timeout 2000 ms Interval 1000 ms", log.ToString());
            Assert.Contains("Successfully connected local: " + ends[0] + " remote: " + ends[1], log.ToString());
        }

        [Fact]
        public void Connect_WithNoListenerThrowsSocketException()
        {
            EthernetConnection client = new EthernetConnection();
            client.Create(Dns.GetHostName() + ":5102");
            IAsyncResult ar = client.BeginConnect(Done, null);
            Assert.Throws<SocketException>(() => client.EndConnect(ar));
            Assert.False(client.connected);
        }

        [Fact]
        public void Accept_ReturnsConnectedConnection()
        {
            Pair(5103, out IConnection accepted);
            Assert.IsType<EthernetConnection>(accepted);
            Assert.True(accepted.Connected);
        }

        [Fact]
        public void SendAndReceive_BothWaysWithFlags()
        {
            EthernetConnection client = Pair(5104, out IConnection accepted);
            Send(client, "ping");
            ((EthernetConnection)accepted).Flags = SocketFlags.Peek;
            Assert.Equal("ping", Receive(accepted));
            Send(client, "!");
            ((EthernetConnection)accepted).Flags = SocketFlags.None;
            // The second receive may also pick up "!", so only the prefix is checked.
            Assert.StartsWith("ping", Receive(accepted));
            Send(accepted, "pong");
            Assert.Equal("pong", Receive(client));
        }

        [Fact]
        public void Disconnect_RaisesOnDisconnectedAndClosesThePeer()
        {
            EthernetConnection client = Pair(5105, out IConnection accepted);
            int calls = 0;
            // The handler counts raises and checks that the client itself is the sender.
            client.OnDisconnected += (sender, e) =>
            {
                calls++;
                Assert.Same(client, sender);
            };
            client.EndDisconnect(client.BeginDisconnect(false, Done, null));
            Assert.Equal(1, calls);
            Assert.False(client.Connected);
            // After the disconnect, the peer's receive returns zero bytes.
            Assert.Equal("", Receive(accepted));
        }

        [Fact]
        public void Dispose_ClosesThePeerAndFreesAListeningPort()
        {
            EthernetConnection client = Pair(5106, out IConnection accepted);
            client.Dispose();
            Assert.False(client.Connected);
            Assert.Equal("", Receive(accepted));

            // Listening twice on 5107 works only if Dispose released the bound port.
            Listener(5107).Dispose();
            Listener(5107).Dispose();
        }

        /// <summary>
        /// Three cases are covered: an empty string, a string with two colons and a non-numeric
        /// port. Each must throw a plain Exception carrying its own resource text.
        /// </summary>
        [Theory]
        [InlineData("", "EthernetConnection_BeginConnect_Err1")]
        [InlineData("a:b:1", "EthernetConnection_BeginConnect_Err2")]
        [InlineData("host:port", "EthernetConnection_BeginConnect_Err4")]
        public void BeginConnect_RejectsBadConnectStrings(string connectString, string key)
        {
            EthernetConnection connection = new EthernetConnection();
            connection.Create(connectString);
            Exception e = Assert.Throws<Exception>(() => connection.BeginConnect(Done, null));
            Assert.Equal(Strings.ResourceManager.GetString(key), e.Message);
        }

        [Fact]
        public void CallsBeforeCreate_ThrowTheirOwnMessages()
        {
            // On a connection that was never created, each listed call throws a plain Exception
            // with its own message. EndReceive(null) is the exception and returns 0.
            EthernetConnection c = new EthernetConnection();
            byte[] b = new byte[1];
            Action[] calls =
            {
                () => c.BeginConnect(Done, null), () => c.EndConnect(null),
                () => c.BeginDisconnect(false, Done, null), () => c.EndDisconnect(null),
                () => c.BeginAccept(Done, null), () => c.EndAccept(null), () => c.Bind(5108), () => c.Listen(1),
                () => c.BeginSend(b, 0, 1, Done, null), () => c.EndSend(null), () => c.BeginReceive(b, 0, 1, Done, null),
            };
            string[] messages =
            {
                Strings.EthernetConnection_BeginConnect_Err3, Strings.EthernetConnection_EndConnect_Err1,
                Strings.EthernetConnection_BeginDisconnect_Err1, Strings.EthernetConnection_EndDisconnect_Err1,
                Strings.EthernetConnection_BeginAccept_Err1, Strings.EthernetConnection_EndAccept_Err1,
                Strings.EthernetConnection_Bind_Err1, Strings.EthernetConnection_Listen_Err1,
                Strings.EthernetConnection_BeginSend_Err1, Strings.EthernetConnection_EndSend_Err1,
                Strings.EthernetConnection_BeginReceive_Err1,
            };
            for (int i = 0; i < calls.Length; i++)
            {
                Assert.Equal(messages[i], Assert.Throws<Exception>(calls[i]).Message);
            }
            Assert.Equal(0, c.EndReceive(null));
        }

        [Fact]
        public void SendAndReceive_RequireACallbackAndAFailedSendDropsTheSocket()
        {
            EthernetConnection client = Pair(5109, out IConnection accepted);
            byte[] b = new byte[1];
            // Sending or receiving without a callback is rejected with its own message.
            Assert.Equal(Strings.EthernetConnection_BeginSend_Err2, Assert.Throws<Exception>(() => client.BeginSend(b, 0, 1, null, null)).Message);
            Assert.Equal(Strings.EthernetConnection_BeginReceive_Err2, Assert.Throws<Exception>(() => client.BeginReceive(b, 0, 1, null, null)).Message);

            // A failed EndSend must leave the client disconnected, so a later BeginSend fails as
            // it would before Create.
            Assert.ThrowsAny<ArgumentException>(() => client.EndSend(null));
            Assert.False(client.Connected);
            Assert.Equal(Strings.EthernetConnection_BeginSend_Err1, Assert.Throws<Exception>(() => client.BeginSend(b, 0, 1, Done, null)).Message);
        }
    }
}
