/*
 * Reads a port from the first argument, opens a listener on that port and connects a client to
 * this host's name on it. Each remaining argument is sent as UTF-8 from the client and printed as
 * received by the accepted end. Every Begin call is passed straight to its End call, so each step
 * finishes before the next starts. Finally the client disconnects, the accepted end reads once
 * more, and all three connections are disposed.
 */
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Source;
using System;
using System.Diagnostics;
using System.Net;
using System.Text;

namespace Example
{
    /// <summary>
    /// Example PORT MESSAGE...: a client sends each message to a listener on this host, which prints it.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The tests capture connection log lines through Trace, so this listener shows them on
            // the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            // With no arguments this throws IndexOutOfRangeException, and a non-numeric port
            // throws FormatException.
            int port = int.Parse(args[0]);
            // BeginSend and BeginReceive reject a null callback, so a no-op one is passed.
            AsyncCallback done = ar => { };

            EthernetConnection server = new EthernetConnection();
            server.Create("");
            server.Bind(port);
            server.Listen(1);
            // Accepting starts before the client connects, and EndAccept later waits for that
            // client.
            IAsyncResult accepting = server.BeginAccept(null, null);

            EthernetConnection client = new EthernetConnection();
            client.Create(Dns.GetHostName() + ":" + port);
            client.EndConnect(client.BeginConnect(done, null));
            IConnection accepted = server.EndAccept(accepting);
            Console.WriteLine("client " + client.GetConnectionData());
            Console.WriteLine("server " + accepted.GetConnectionData());

            byte[] buffer = new byte[1024];
            for (int i = 1; i < args.Length; i++)
            {
                byte[] data = Encoding.UTF8.GetBytes(args[i]);
                client.EndSend(client.BeginSend(data, 0, data.Length, done, null));
                // One receive reads at most 1024 bytes.
                int n = accepted.EndReceive(accepted.BeginReceive(buffer, 0, buffer.Length, done, null));
                Console.WriteLine("received: " + Encoding.UTF8.GetString(buffer, 0, n));
            }

            // The handler is attached before disconnecting, so the event is seen.
            client.OnDisconnected += (sender, e) => Console.WriteLine("client disconnected");
            client.EndDisconnect(client.BeginDisconnect(false, done, null));
            Console.WriteLine("received " + accepted.EndReceive(accepted.BeginReceive(buffer, 0, buffer.Length, done, null)) + " bytes: closed");

            ((IDisposable)accepted).Dispose();
            client.Dispose();
            server.Dispose();
        }
    }
}
