/*
 * Connects to one TCP server and reads from it on a background thread, raising events for connect,
 * for each received chunk and for disconnect. A ConnectServer overload opens the TcpClient, sets
 * active and starts Receive. Receive loops on blocking reads until the peer closes, a read fails
 * or active is found cleared, then tears the connection down and raises OnDisconnect. DisConnect
 * and ForceDisConnect only set errDown and close the socket; that makes the pending read fail, so
 * Receive does the cleanup and passes errDown on as isErr. The encoding field chooses between an
 * Encoding and a one-char-per-byte mapping, and Send and Receive use it the same way.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObraRix.Tcp
{
    public class ClientSocket
    {
        #region 事件

        #region 声明
        /// <summary>
        /// 有客户端连接网络时的处理委托类型
        /// </summary>
        public delegate void conncetDelegate(ClientSocket cs, bool hasConn);
        /// <summary>
        /// 有客户端断开网络时的处理委托类型
        /// </summary>
        public delegate void disconncetDelegate(ClientSocket cs, bool isErr);
        /// <summary>
        /// 收到数据时的处理委托类型
        /// </summary>
        public delegate void receiveDelegeate(ClientSocket cs, string msg);
        #endregion

        #region 定义

        /// <summary>
        /// 有客户端连接网络时的处理事件
        /// </summary>
        public event conncetDelegate OnConnect = null;
        /// <summary>
        /// 有客户端断开网络时的处理事件
        /// </summary>
        public event disconncetDelegate OnDisconnect = null;
        /// <summary>
        /// 收到数据时的处理事件
        /// </summary>
        public event receiveDelegeate OnReceive = null;

        #endregion

        #endregion

        #region 属性

        /// <summary>
        /// 获取或设置客户端的标志
        /// </summary>
        public int Tag { get { return tag; } set { tag = value; } }
        /// <summary>
        /// 获取已连接的服务器的主机名或IP地址
        /// </summary>
        public String Host { get { return host; } }
        /// <summary>
        /// 获取已连接的服务器的端口号
        /// </summary>
        public int Port { get { return port; } }
        /// <summary>
        /// 获取连接状态
        /// </summary>
        public bool Connected { get { lock (syncActive) { return active; } } }

        #endregion

        #region 变量

        TcpClient client = null;
        bool active = false;
        Encoding encoding = Encoding.Default;
        int bufSize = 1024;
        bool errDown = true;
        string host = "";
        int port = 0;
        int tag = -1;           //标记属性初始值为-1
        Object syncActive = new Object();

        #endregion

        #region 方法

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="ht">服务器主机名或IP地址</param>
        /// <param name="pt">服务器端口号</param>
        public void ConnectServer(string ht, int pt)
        {
            // Returns without touching anything while a connection is up, and no OnConnect is
            // raised in that case.
            if (active) return;
            try
            {
                // Null encoding selects the raw mapping in Send and Receive: each char's low byte
                // is sent, and each received byte becomes one char from 0 to 255.
                encoding = null;
                errDown = true;
                client = new TcpClient();
                client.Connect(ht, pt);
                // Set before the thread starts, because Receive's loop exits at once while active
                // is false.
                active = true;
                Thread thd = new Thread(Receive);
                thd.IsBackground = true;
                thd.Start();
                host = ht;
                port = pt;
                if (OnConnect != null)
                    OnConnect(this, true);
            }
            catch
            {
                // Any exception from Connect onward lands here, including one thrown by an
                // OnConnect handler, so such a handler is then called again with false.
                try { client.Client.Close(); }
                catch { }
                client = null;
                active = false;
                if (OnConnect != null)
                    OnConnect(this, false);
            }
        }
        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="ht">服务器主机名或IP地址</param>
        /// <param name="pt">服务器端口号</param>
        /// <param name="bSize">单次数据收发数据量</param>
        public void ConnectServer(string ht, int pt, int bSize)
        {
            if (active) return;
            // Behind the same active check, so a live connection's buffer size is never changed;
            // the value stays for later connects, since nothing resets it.
            bufSize = bSize;
            ConnectServer(ht, pt);
        }
        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="ht">服务器主机名或IP地址</param>
        /// <param name="pt">服务器端口号</param>
        /// <param name="e">通讯数据编码方案</param>
        public void ConnectServer(string ht, int pt, Encoding e)
        {
            if (active)
                return;
            try
            {
                encoding = e;
                errDown = true;
                client = new TcpClient();
                client.Connect(ht, pt);
                active = true;
                Thread thd = new Thread(Receive);
                thd.IsBackground = true;
                thd.Start();
                host = ht;
                port = pt;
                if (OnConnect != null)
                    OnConnect(this, true);
            }
            catch
            {
                try { client.Client.Close(); }
                catch { }
                client = null;
                active = false;
                if (OnConnect != null)
                    OnConnect(this, false);
            }
        }
        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="ht">服务器主机名或IP地址</param>
        /// <param name="pt">服务器端口号</param>
        /// <param name="e">通讯数据编码方案</param>
        /// <param name="bSize">单次数据收发数据量</param>
        public void ConnectServer(string ht, int pt, Encoding e, int bSize)
        {
            if (active) return;
            bufSize = bSize;
            ConnectServer(ht, pt, e);
        }
        /// <summary>
        /// 断开连接
        /// </summary>
        public void DisConnect()
        {
            // False makes Receive report isErr as false when this close wakes its pending read;
            // ForceDisConnect sets true, so the same teardown reports an error.
            errDown = false;
            active = false;
            try { client.Client.Close(); }
            catch { }
        }
        /// <summary>
        /// 强行断开连接
        /// </summary>
        public void ForceDisConnect()
        {
            errDown = true;
            active = false;
            try { client.Client.Close(); }
            catch { }
        }
        /// <summary>
        /// 向已连接的服务器发送数据
        /// </summary>
        /// <param name="msg">发送内容</param>
        /// <returns>false：发送数据失败, true：已成功发送数据</returns>
        public bool Send(string msg)
        {
            try
            {
                // On the raw path, "A" is sent as 0x41, while a char above 255 such as U+4E2D is
                // sent only as 0x2D.
                if (encoding != null)
                    client.Client.Send(encoding.GetBytes(msg.ToCharArray()));
                else
                {
                    byte[] bmsg = new byte[msg.Length];
                    for (int c = 0; c < msg.Length; c++)
                        bmsg[c] = (byte)msg[c];
                    client.Client.Send(bmsg);
                }
                return true;
            }
            catch
            {
                // A failed send closes the socket, so the receive thread's read fails and that
                // thread raises OnDisconnect.
                try { client.Client.Close(); }
                catch { }
                return false;
            }
        }

        private void Receive()
        {
            try
            {
                // bufSize sets both OS buffers and the size of each read, so OnReceive gets at
                // most bufSize bytes per call; TCP keeps no message boundaries, so 3000 bytes with
                // bufSize 1024 arrive in at least three OnReceive calls.
                client.Client.SendBufferSize = bufSize;
                client.Client.ReceiveBufferSize = bufSize;
                while (active)
                {
                    byte[] buf = new byte[bufSize];
                    int rnum = client.Client.Receive(buf);
                    // Zero bytes means the server closed its side; errDown is still true then
                    // unless DisConnect ran, so OnDisconnect reports an error.
                    if (rnum == 0) break;
                    if (OnReceive != null)
                    {
                        if (encoding != null)
                        {
                            OnReceive(this, encoding.GetString(buf, 0, rnum));
                        }
                        else
                        {
                            StringBuilder sb = new StringBuilder();
                            for (int a = 0; a < rnum; a++)
                                sb.Append((char)buf[a]);
                            OnReceive(this, sb.ToString());
                        }
                    }
                }
            }
            catch { }
            // Reached on every exit from the loop; clearing client and active makes Connected
            // false and lets ConnectServer open a new connection.
            try { client.Client.Close(); }
            catch { }
            client = null;
            active = false;
            if (OnDisconnect != null)
                OnDisconnect(this, errDown);
        }

        #endregion
    }
}
