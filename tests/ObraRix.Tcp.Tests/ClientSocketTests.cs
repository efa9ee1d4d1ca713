/*
 * Tests ClientSocket against a plain TcpListener peer. Its events go into a queue that
 * Loopback.Next drains with a five-second bound, so a missing event fails as "timeout" rather than
 * hanging. The first test covers connecting, text in both directions and a refused connect. The
 * second checks the error flag that OnDisconnect gives for each way a connection ends.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ObraRix.Tcp.Tests
{
    public class ClientSocketTests
    {
        [Fact]
        public void ConnectSendAndReceiveOrReportAFailedConnect()
        {
            TcpListener listener = Loopback.Listen(out int port);
            ClientSocket client = new ClientSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            client.OnConnect += (cs, ok) => log.Add("connect " + ok);
            client.OnReceive += (cs, msg) => log.Add("receive " + msg);
            try
            {
                client.ConnectServer("localhost", port, Encoding.UTF8);
                // OnConnect fires before AcceptSocket runs; the listener's backlog holds the
                // connection until it is taken.
                Assert.Equal("connect True", Loopback.Next(log));
                using Socket peer = listener.AcceptSocket();
                Assert.True(client.Send("hi"));
                Assert.Equal("hi", Loopback.Read(peer, Encoding.UTF8));
                peer.Send(Encoding.UTF8.GetBytes("yo"));
                Assert.Equal("receive yo", Loopback.Next(log));
                client.DisConnect();
            }
            finally
            {
                listener.Stop();
            }
            ClientSocket refused = new ClientSocket();
            refused.OnConnect += (cs, ok) => log.Add("refused " + ok);
            // FreePort stops its listener before returning, so nothing listens and the connect is
            // refused; the test expects OnConnect with false, not an exception.
            refused.ConnectServer("localhost", Loopback.FreePort());
            Assert.Equal("refused False", Loopback.Next(log));
        }

        [Fact]
        public void DisconnectIsAnErrorOnlyWhenForcedOrDroppedByTheServer()
        {
            TcpListener listener = Loopback.Listen(out int port);
            ClientSocket client = new ClientSocket();
            BlockingCollection<string> log = new BlockingCollection<string>();
            client.OnDisconnect += (cs, isErr) => log.Add("disconnect " + isErr);
            try
            {
                client.ConnectServer("localhost", port);
                using (Socket peer = listener.AcceptSocket())
                {
                    client.DisConnect();
                    Assert.Equal("disconnect False", Loopback.Next(log));
                }
                // The same instance connects again after each disconnect.
                client.ConnectServer("localhost", port);
                using (Socket peer = listener.AcceptSocket())
                {
                    client.ForceDisConnect();
                    Assert.Equal("disconnect True", Loopback.Next(log));
                }
                client.ConnectServer("localhost", port);
                // Closing the accepted socket from the server side, with no call on the client,
                // must still be reported as an error.
                listener.AcceptSocket().Close();
                Assert.Equal("disconnect True", Loopback.Next(log));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
