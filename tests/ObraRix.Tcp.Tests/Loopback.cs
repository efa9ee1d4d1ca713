using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ObraRix.Tcp.Tests
{
    /// <summary>
    /// Loopback peers and a bounded wait for the events the sockets raise.
    /// </summary>
    static class Loopback
    {
        /// <summary>
        /// A plain listener on a free loopback port.
        /// </summary>
        public static TcpListener Listen(out int port)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            return l;
        }

        /// <summary>
        /// A port that is free on loopback right now.
        /// </summary>
        public static int FreePort()
        {
            Listen(out int port).Stop();
            return port;
        }

        public static TcpClient Connect(int port)
        {
            TcpClient c = new TcpClient();
            c.Connect(IPAddress.Loopback, port);
            return c;
        }

        /// <summary>
        /// One read of at most 1024 bytes.
        /// </summary>
        public static string Read(Socket s, Encoding e)
        {
            s.ReceiveTimeout = 5000;
            byte[] buf = new byte[1024];
            return e.GetString(buf, 0, s.Receive(buf));
        }

        /// <summary>
        /// True once the peer has closed: the read ends, or is reset, as a close on the other side
        /// resets the connection while a read of its own is pending there.
        /// </summary>
        public static bool Closed(Socket s)
        {
            s.ReceiveTimeout = 5000;
            try
            {
                return s.Receive(new byte[1024]) == 0;
            }
            catch (SocketException e)
            {
                return e.SocketErrorCode == SocketError.ConnectionReset;
            }
        }

        /// <summary>
        /// The next logged event, or "timeout" after five seconds.
        /// </summary>
        public static string Next(BlockingCollection<string> log)
        {
            return log.TryTake(out string s, 5000) ? s : "timeout";
        }
    }

    /// <summary>
    /// A caller's handle: it keeps the socket it is given and logs what it reads, then errDown.
    /// </summary>
    class LogHandle : AReceiveHandle
    {
        private BlockingCollection<string> log;

        public LogHandle(Socket s, BlockingCollection<string> l)
        {
            socket = s;
            log = l;
            encoding = Encoding.UTF8;
        }

        public override void Receive()
        {
            byte[] buf = new byte[bufSize];
            try
            {
                int n;
                while ((n = socket.Receive(buf)) > 0)
                    log.Add("handle " + encoding.GetString(buf, 0, n));
            }
            catch { }
            log.Add("end " + errDown);
        }
    }
}
