/*
 * Tests SyncServerSocket and SyncClientSocket, whose received data goes to the AReceiveHandle that
 * each OnConnect assigns through RevHandle, not to events. LogHandle logs every read and then its
 * errDown flag. The tests cover one handle per server client, the client's handle and its close
 * flag, and a server whose OnConnect throws, sets no handle, or is still blocked when Stop and
 * Start run. Events are read through Loopback.Next with a five-second bound.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ObraRix.Tcp.Tests
{
    public class SyncSocketTests
    {
        [Fact]
        public void SyncServerHandsEachClientToItsOwnHandle()
        {
            SyncServerSocket server = new SyncServerSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            Socket peer = null;
            server.OnActive += (sr, ok) => log.Add("active " + ok);
            // peer is overwritten on every connect, so after the second client it refers to that
            // client's socket, which is why the reply is read on second.
            server.OnConnect += (sr, s) => { peer = s; sr.RevHandle = new LogHandle(s, log); };
            server.OnDeactive += sr => log.Add("deactive");
            int port = Loopback.FreePort();
            server.Start(port, Encoding.UTF8);
            try
            {
                Assert.Equal("active True", Loopback.Next(log));
                using TcpClient first = Loopback.Connect(port);
                first.Client.Send(Encoding.UTF8.GetBytes("one"));
                Assert.Equal("handle one", Loopback.Next(log));
                using TcpClient second = Loopback.Connect(port);
                second.Client.Send(Encoding.UTF8.GetBytes("two"));
                Assert.Equal("handle two", Loopback.Next(log));
                Assert.True(server.Send(peer, "yo"));
                Assert.Equal("yo", Loopback.Read(second.Client, Encoding.UTF8));
                // Stop closes both clients; each handle ends with errDown false and the server
                // raises OnDeactive, in no fixed order.
                server.Stop();
                Assert.True(Loopback.Closed(first.Client));
                Assert.True(Loopback.Closed(second.Client));
                List<string> events = new List<string> { Loopback.Next(log), Loopback.Next(log), Loopback.Next(log) };
                events.Sort();
                Assert.Equal(new[] { "deactive", "end False", "end False" }, events);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SyncClientHandsReceivingToItsHandleAndMarksHowItClosed()
        {
            TcpListener listener = Loopback.Listen(out int port);
            SyncClientSocket client = new SyncClientSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            client.OnConnect += (cs, ok) =>
            {
                log.Add("connect " + ok);
                // The handle is given the client's own connected socket.
                cs.RevHandle = new LogHandle(cs.ConnSocket, log);
            };
            try
            {
                client.ConnectServer("localhost", port, Encoding.UTF8);
                Assert.Equal("connect True", Loopback.Next(log));
                using (Socket peer = listener.AcceptSocket())
                {
                    peer.Send(Encoding.UTF8.GetBytes("yo"));
                    Assert.Equal("handle yo", Loopback.Next(log));
                    Assert.True(client.Send("hi"));
                    Assert.Equal("hi", Loopback.Read(peer, Encoding.UTF8));
                    // A graceful DisConnect ends the handle with errDown false and closes the
                    // connection for the peer.
                    client.DisConnect();
                    Assert.Equal("end False", Loopback.Next(log));
                    Assert.True(Loopback.Closed(peer));
                }
                client.ConnectServer("localhost", port, Encoding.UTF8);
                Assert.Equal("connect True", Loopback.Next(log));
                using (Socket peer = listener.AcceptSocket())
                {
                    // ForceDisConnect ends the handle with errDown true.
                    client.ForceDisConnect();
                    Assert.Equal("end True", Loopback.Next(log));
                    Assert.True(Loopback.Closed(peer));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SyncServerDropsOnlyAClientWhoseOnConnectThrowsAndStopEndsAWaitForAHandle()
        {
            SyncServerSocket server = new SyncServerSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            // Each connection's OnConnect takes the next queued action and blocks without a
            // timeout until the test adds one, so every client can be given its own behaviour.
            BlockingCollection<Action<SyncServerSocket, Socket>> onConnect = new BlockingCollection<Action<SyncServerSocket, Socket>>();
            ManualResetEventSlim held = new ManualResetEventSlim();
            Action<SyncServerSocket, Socket> handle = (sr, s) => sr.RevHandle = new LogHandle(s, log);
            server.OnActive += (sr, ok) => log.Add("active " + ok);
            server.OnConnect += (sr, s) => onConnect.Take()(sr, s);
            server.OnDeactive += sr => log.Add("deactive");
            server.Start(Loopback.FreePort(), Encoding.UTF8);
            try
            {
                Assert.Equal("active True", Loopback.Next(log));
                onConnect.Add((sr, s) => throw new InvalidOperationException("handler"));
                using TcpClient dropped = Loopback.Connect(server.Port);
                // Only the client whose OnConnect threw is closed; the server keeps accepting.
                Assert.True(Loopback.Closed(dropped.Client));
                onConnect.Add(handle);
                using TcpClient kept = Loopback.Connect(server.Port);
                kept.Client.Send(Encoding.UTF8.GetBytes("two"));
                Assert.Equal("handle two", Loopback.Next(log));
                // This handler sets no RevHandle, so nothing reads from the waiting client.
                onConnect.Add((sr, s) => log.Add("no handle"));
                using TcpClient waiting = Loopback.Connect(server.Port);
                Assert.Equal("no handle", Loopback.Next(log));
                server.Stop();
                // Only kept's handle ends; waiting has none, yet Stop still closes its connection.
                List<string> events = new List<string> { Loopback.Next(log), Loopback.Next(log) };
                events.Sort();
                Assert.Equal(new[] { "deactive", "end False" }, events);
                Assert.True(Loopback.Closed(waiting.Client));

                // The old listen thread is still in a handler when Stop and Start run.
                onConnect.Add((sr, s) => { log.Add("held"); held.Wait(5000); throw new InvalidOperationException("handler"); });
                // The "held" action queued above is taken by the next connection, late, and blocks
                // that run's listen thread.
                server.Start(Loopback.FreePort(), Encoding.UTF8);
                Assert.Equal("active True", Loopback.Next(log));
                using TcpClient late = Loopback.Connect(server.Port);
                Assert.Equal("held", Loopback.Next(log));
                server.Stop();
                // Restarted while the previous run is still inside the held handler.
                server.Start(Loopback.FreePort(), Encoding.UTF8);
                Assert.Equal("active True", Loopback.Next(log));
                held.Set();
                // The stopped run's OnDeactive is expected only after the held handler is
                // released.
                Assert.Equal("deactive", Loopback.Next(log));
                onConnect.Add(handle);
                using TcpClient last = Loopback.Connect(server.Port);
                last.Client.Send(Encoding.UTF8.GetBytes("three"));
                // The newest run still hands each client to its own handle.
                Assert.Equal("handle three", Loopback.Next(log));
                Assert.True(server.Active);
            }
            finally
            {
                // Set again so that an early failure cannot leave the handler waiting.
                held.Set();
                server.Stop();
            }
        }
    }
}
