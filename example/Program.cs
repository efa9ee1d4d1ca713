/*
 * Runs two loopback exchanges in turn and paces each step on a shared semaphore, which the event
 * handlers and the receive handles release. In the first exchange, an event-driven server echoes
 * each message and answers the "ping" probe. The client waits for one reply per send, then for
 * both disconnect events and the server's deactivation. In the second exchange, OnConnect gives
 * every socket a PrintHandle, and each read or end of a handle's loop does the releasing.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObraRix.Tcp.Example
{
    /// <summary>
    /// Sends the messages given after the port through a ClientSocket to an echoing ServerSocket,
    /// then through a SyncClientSocket to a SyncServerSocket on the next port up.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Released by each event the program waits for before its next step.
        /// </summary>
        static SemaphoreSlim step = new SemaphoreSlim(0);

        static void Next()
        {
            // The wait is bounded at five seconds and its result is ignored, so a missing release
            // delays a step instead of hanging the program.
            step.Wait(5000);
        }

        static void Main(string[] args)
        {
            // A missing or non-numeric port argument throws here, before any socket exists.
            int port = int.Parse(args[0]);
            string[] messages = args.Skip(1).ToArray();

            #region ServerSocket and ClientSocket

            ServerSocket server = new ServerSocket();
            server.OnActive += (sr, ok) => Console.WriteLine("server active: " + ok);
            server.OnConnect += (sr, s) => Console.WriteLine("server connect");
            server.OnReceive += (sr, s, msg) => { Console.WriteLine("server receive: " + msg); sr.Send(s, msg); };
            server.OnTest += (sr, s) => Console.WriteLine("server probe");
            server.OnDisconnect += (sr, s) => { Console.WriteLine("server disconnect"); step.Release(); };
            server.OnDeactive += sr => { Console.WriteLine("server deactive"); step.Release(); };
            // The server answers "ping" with "pong" itself and raises OnTest, not OnReceive, so
            // the echo handler never sees the probe.
            server.Start(port, Encoding.UTF8, "ping", "pong");

            ClientSocket client = new ClientSocket();
            client.OnConnect += (cs, ok) => Console.WriteLine("client connect: " + ok);
            client.OnReceive += (cs, msg) => { Console.WriteLine("client receive: " + msg); step.Release(); };
            client.OnDisconnect += (cs, isErr) => { Console.WriteLine("client disconnect, error: " + isErr); step.Release(); };
            client.ConnectServer("localhost", port, Encoding.UTF8);
            // The probe goes last; its "pong" reaches the client's OnReceive and releases the
            // loop's final wait.
            foreach (string msg in messages.Append("ping"))
            {
                client.Send(msg);
                Next();
            }
            // The client's and the server's OnDisconnect each release once, in either order, and
            // Stop's OnDeactive is the last release.
            client.DisConnect();
            Next();
            Next();
            server.Stop();
            Next();

            #endregion

            #region SyncServerSocket and SyncClientSocket

            SyncServerSocket syncServer = new SyncServerSocket();
            syncServer.OnActive += (sr, ok) => Console.WriteLine("sync server active: " + ok);
            // This server echoes nothing, so each send below waits on the server-side handle's
            // release for its read.
            syncServer.OnConnect += (sr, s) => { Console.WriteLine("sync server connect"); sr.RevHandle = new PrintHandle("sync server", s); };
            syncServer.OnDeactive += sr => { Console.WriteLine("sync server deactive"); step.Release(); };
            syncServer.Start(port + 1, Encoding.UTF8);

            SyncClientSocket syncClient = new SyncClientSocket();
            syncClient.OnConnect += (cs, ok) =>
            {
                Console.WriteLine("sync client connect: " + ok);
                if (ok)
                    cs.RevHandle = new PrintHandle("sync client", cs.ConnSocket);
            };
            syncClient.ConnectServer("localhost", port + 1, Encoding.UTF8);
            foreach (string msg in messages)
            {
                syncClient.Send(msg);
                Next();
            }
            // Both handles end their loops and release once each before Stop.
            syncClient.DisConnect();
            Next();
            Next();
            syncServer.Stop();
            Next();

            #endregion
        }

        /// <summary>
        /// Prints what its socket receives, then how the connection ended.
        /// </summary>
        class PrintHandle : AReceiveHandle
        {
            private string name;

            public PrintHandle(string n, Socket s)
            {
                name = n;
                socket = s;
                encoding = Encoding.UTF8;
            }

            public override void Receive()
            {
                byte[] buf = new byte[bufSize];
                try
                {
                    int n;
                    // An orderly close returns 0; a reset or a locally closed socket throws, and
                    // the empty catch ends the loop the same way.
                    while ((n = socket.Receive(buf)) > 0)
                    {
                        Console.WriteLine(name + " handle receive: " + encoding.GetString(buf, 0, n));
                        step.Release();
                    }
                }
                catch { }
                // The tests expect errDown to be false after DisConnect or Stop and true after
                // ForceDisConnect.
                Console.WriteLine(name + " handle end, errDown: " + errDown);
                step.Release();
            }
        }
    }
}
