/*
 * Tests ServerSocket against raw TcpClient peers, one behaviour per test: the default encoding,
 * the probe, a start on a busy port, the events raised by closed clients and by Stop, many clients
 * at once, and a throwing OnConnect while Stop and Start overlap. Events go into a
 * BlockingCollection, and Loopback.Next reads each one with a five-second bound, so a missing
 * event fails as "timeout". Where one Stop raises several events, their order is not fixed, so the
 * test sorts them before comparing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ObraRix.Tcp.Tests
{
    public class ServerSocketTests
    {
        [Fact]
        public void StartConnectReceiveAndSendMapEachByteToItsChar()
        {
            ServerSocket server = new ServerSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            Socket peer = null;
            server.OnActive += (sr, ok) => log.Add("active " + ok);
            // The accepted socket is kept so that server.Send can address this client.
            server.OnConnect += (sr, s) => { peer = s; log.Add("connect"); };
            server.OnReceive += (sr, s, msg) => log.Add("receive " + msg);
            int port = Loopback.FreePort();
            // No encoding is passed, and the test expects each byte to map to the char with the
            // same code in both directions. The bytes 0x41 0xE4 must arrive as "Aä", which a UTF-8
            // decode would not give, since 0xE4 alone is an incomplete UTF-8 sequence.
            server.Start(port);
            try
            {
                Assert.Equal("active True", Loopback.Next(log));
                using TcpClient client = Loopback.Connect(port);
                Assert.Equal("connect", Loopback.Next(log));
                client.Client.Send(new byte[] { 0x41, 0xE4 });
                Assert.Equal("receive A\u00e4", Loopback.Next(log));
                Assert.True(server.Send(peer, "B\u00e4"));
                // The reply is checked with Latin-1, in which "Bä" is the two bytes 0x42 0xE4.
                Assert.Equal("B\u00e4", Loopback.Read(client.Client, Encoding.Latin1));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ProbeIsAnsweredAndRaisesOnTestInsteadOfOnReceive()
        {
            ServerSocket server = new ServerSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            server.OnConnect += (sr, s) => log.Add("connect");
            server.OnTest += (sr, s) => log.Add("test");
            server.OnReceive += (sr, s, msg) => log.Add("receive " + msg);
            int port = Loopback.FreePort();
            server.Start(port, Encoding.UTF8, "ping", "pong");
            try
            {
                using TcpClient client = Loopback.Connect(port);
                Assert.Equal("connect", Loopback.Next(log));
                client.Client.Send(Encoding.UTF8.GetBytes("ping"));
                // The server sends "pong" itself, and OnTest is then logged in place of a receive
                // event.
                Assert.Equal("pong", Loopback.Read(client.Client, Encoding.UTF8));
                Assert.Equal("test", Loopback.Next(log));
                // After a probe, ordinary text still raises OnReceive.
                client.Client.Send(Encoding.UTF8.GetBytes("hi"));
                Assert.Equal("receive hi", Loopback.Next(log));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void StartOnABusyPortFailsAndALaterStartListens()
        {
            ServerSocket server = new ServerSocket();
            SyncServerSocket sync = new SyncServerSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            server.OnActive += (sr, ok) => log.Add("server " + ok);
            sync.OnActive += (sr, ok) => log.Add("sync " + ok);
            sync.OnConnect += (sr, s) => sr.RevHandle = new LogHandle(s, log);
            // The blocker holds the port through both Start calls and is stopped only afterwards,
            // so both starts must fail and leave Active false.
            TcpListener blocker = Loopback.Listen(out int port);
            server.Start(port, Encoding.UTF8);
            sync.Start(port, Encoding.UTF8);
            blocker.Stop();
            Assert.Equal("server False", Loopback.Next(log));
            Assert.Equal("sync False", Loopback.Next(log));
            Assert.False(server.Active);
            Assert.False(sync.Active);
            try
            {
                // The same instance starts again on the port that the blocker has now freed.
                server.Start(port, Encoding.UTF8);
                Assert.Equal("server True", Loopback.Next(log));
                Loopback.Connect(port).Close();
                int syncPort = Loopback.FreePort();
                sync.Start(syncPort, Encoding.UTF8);
                Assert.Equal("sync True", Loopback.Next(log));
                Loopback.Connect(syncPort).Close();
            }
            finally
            {
                server.Stop();
                sync.Stop();
            }
        }

        [Fact]
        public void ClosedClientsRaiseOnDisconnectAndStopClosesEveryClient()
        {
            ServerSocket server = new ServerSocket();
            BlockingCollection<Socket> peers = new BlockingCollection<Socket>();
            BlockingCollection<string> log = new BlockingCollection<string>();
            server.OnConnect += (sr, s) => peers.Add(s);
            server.OnDisconnect += (sr, s) => log.Add("disconnect");
            server.OnDeactive += sr => log.Add("deactive");
            int port = Loopback.FreePort();
            server.Start(port, Encoding.UTF8);
            TcpClient[] clients = new TcpClient[6];
            try
            {
                for (int i = 0; i < clients.Length; i++)
                    clients[i] = Loopback.Connect(port);
                // Blocks, with no timeout, until OnConnect has handed over all six accepted
                // sockets.
                Socket[] accepted = peers.GetConsumingEnumerable().Take(clients.Length).ToArray();
                clients[0].Close();
                Assert.Equal("disconnect", Loopback.Next(log));
                // A close started by the server through CloseConnection raises OnDisconnect too.
                server.CloseConnection(accepted[1]);
                Assert.Equal("disconnect", Loopback.Next(log));
                server.Stop();
                // Checks clients 1 to 5: client 1 was already closed by the server, and the other
                // four are closed by Stop.
                for (int i = 1; i < clients.Length; i++)
                    Assert.True(Loopback.Closed(clients[i].Client));
                List<string> events = new List<string>();
                // Five events remain: four OnDisconnect for the clients that Stop closed and one
                // OnDeactive.
                for (int i = 0; i < 5; i++)
                    events.Add(Loopback.Next(log));
                events.Sort();
                Assert.Equal(new[] { "deactive", "disconnect", "disconnect", "disconnect", "disconnect" }, events);
            }
            finally
            {
                server.Stop();
                foreach (TcpClient c in clients)
                    c?.Close();
            }
        }

        [Fact]
        public void ClientsConnectingAtOnceAreEachRead()
        {
            ServerSocket server = new ServerSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            server.OnReceive += (sr, s, msg) => log.Add(msg);
            int port = Loopback.FreePort();
            server.Start(port, Encoding.UTF8);
            // All 30 clients connect before any of them sends, so accepts and reads overlap.
            TcpClient[] clients = new TcpClient[30];
            try
            {
                for (int i = 0; i < clients.Length; i++)
                    clients[i] = Loopback.Connect(port);
                for (int i = 0; i < clients.Length; i++)
                    clients[i].Client.Send(Encoding.UTF8.GetBytes("c" + i));
                List<string> texts = new List<string>();
                // Collects texts until all 30 arrive or five seconds pass with none; both sides
                // are then sorted, since arrival order across clients is not fixed.
                while (texts.Count < clients.Length && log.TryTake(out string t, 5000))
                    texts.Add(t);
                Assert.Equal(Enumerable.Range(0, clients.Length).Select(i => "c" + i).OrderBy(t => t), texts.OrderBy(t => t));
            }
            finally
            {
                server.Stop();
                foreach (TcpClient c in clients)
                    c?.Close();
            }
        }

        [Fact]
        public void AThrowingOnConnectDropsOnlyItsClientAndAStartRightAfterStopKeepsListening()
        {
            ServerSocket server = new ServerSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            ManualResetEventSlim held = new ManualResetEventSlim();
            server.OnActive += (sr, ok) => log.Add("active " + ok);
            server.OnConnect += (sr, s) =>
            {
                log.Add("connect");
                // Holds the listen thread in the handler until the test sets held; the throw that
                // follows is what drops the client.
                held.Wait(5000);
                throw new InvalidOperationException("handler");
            };
            server.OnDeactive += sr => log.Add("deactive");
            int port = Loopback.FreePort();
            server.Start(port, Encoding.UTF8);
            try
            {
                Assert.Equal("active True", Loopback.Next(log));
                using TcpClient first = Loopback.Connect(port);
                Assert.Equal("connect", Loopback.Next(log));
                // The old listen thread is still in the handler when Stop and Start run.
                server.Stop();
                int next = Loopback.FreePort();
                server.Start(next, Encoding.UTF8);
                // The new run reports active while the old handler is still blocked.
                Assert.Equal("active True", Loopback.Next(log));
                held.Set();
                // The test expects the old run's OnDeactive only after the held handler is
                // released.
                Assert.Equal("deactive", Loopback.Next(log));
                // The client whose OnConnect threw is closed.
                Assert.True(Loopback.Closed(first.Client));
                using TcpClient dropped = Loopback.Connect(next);
                Assert.Equal("connect", Loopback.Next(log));
                // held is now set, so the handler throws at once and this client is dropped as
                // well.
                Assert.True(Loopback.Closed(dropped.Client));
                using TcpClient kept = Loopback.Connect(next);
                Assert.Equal("connect", Loopback.Next(log));
                // Exceptions from OnConnect leave the server itself active.
                Assert.True(server.Active);
            }
            finally
            {
                // Released again so that a failed assertion cannot leave the handler waiting out
                // its five seconds.
                held.Set();
                server.Stop();
            }
        }
    }
}
