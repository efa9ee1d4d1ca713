/*
 * Runs a TCP listener that gives each accepted client its own background thread, and raises events
 * for start, stop, connect, data, auto-reply and disconnect. Start creates the listener and starts
 * Listen. Listen accepts in a loop, sizes each socket's buffers, records it in socketList and
 * hands it to a new ClientRun thread through NewSocket before accepting again. ClientRun reads
 * chunks until the client closes, a read fails or active is cleared; it answers an exact challenge
 * string itself and passes everything else to OnReceive. Stop clears active and closes the
 * listening socket, and the failing accept then ends Listen, which closes each recorded client and
 * raises OnDeactive.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObraRix.Tcp
{
    public class ServerSocket
    {
        #region 事件
        
        #region 声明
        /// <summary>
        /// 启用侦听服务时的处理委托类型
        /// </summary>
        public delegate void activeDelegate(ServerSocket sr, bool actived);
        /// <summary>
        /// 停止连接时的处理委托类型
        /// </summary>
        public delegate void deactiveDelegate(ServerSocket sr);
        /// <summary>
        /// 有新客户端连接时的处理委托类型
        /// </summary>
        public delegate void conncetDelegate(ServerSocket sr, Socket socket);
        /// <summary>
        /// 有新客户端连接关闭时的处理委托类型
        /// </summary>
        public delegate void disconncetDelegate(ServerSocket sr, Socket socket);
        /// <summary>
        /// 收到数据时的处理委托类型
        /// </summary>
        public delegate void receiveDelegeate(ServerSocket sr, Socket socket, string msg);
        /// <summary>
        /// 收到自动应答时的处理委托类型
        /// </summary>
        public delegate void testDelegeate(ServerSocket sr, Socket socket);
        #endregion

        #region 定义

        /// <summary>
        /// 启用侦听服务时的处理事件
        /// </summary>
        public event activeDelegate OnActive = null;
        /// <summary>
        /// 停止连接时的处理事件
        /// </summary>
        public event deactiveDelegate OnDeactive = null;
        /// <summary>
        /// 有新客户端连接时的处理事件
        /// </summary>
        public event conncetDelegate OnConnect = null;
        /// <summary>
        /// 有客户端断开连接时的处理事件
        /// </summary>
        public event disconncetDelegate OnDisconnect = null;
        /// <summary>
        /// 收到数据时的处理事件
        /// </summary>
        public event receiveDelegeate OnReceive = null;
        /// <summary>
        /// 收到自动应答时的处理事件
        /// </summary>
        public event testDelegeate OnTest = null;

        #endregion

        #endregion

        #region 属性

        /// <summary>
        /// 获取或设置侦听服务的标志
        /// </summary>
        public int Tag { get { return tag; } set { tag = value; } }
        /// <summary>
        /// 获取侦听服务使用的端口号
        /// </summary>
        public int Port { get { return port; } }
        /// <summary>
        /// 获取通讯数据编码方案
        /// </summary>
        public Encoding Encoding { get { return encoding; } }
        /// <summary>
        /// 获取侦听服务当前状态
        /// </summary>
        public bool Active { get { lock (syncActive) { return active; } } }

        #endregion

        #region ClientRun线程中AcceptSocket赋值

        private Socket newSocket = null;            //有新客户端连接时被赋值，在客户端线程中通过属性访问
        private object syncNewSocket = new object();    //同步锁
        /// <summary>
        /// Both accessors take syncNewSocket, so Listen's polling reads and ClientRun's clearing
        /// write go through one monitor.
        /// </summary>
        private Socket NewSocket { get { lock (syncNewSocket) { return newSocket; } } set { lock (syncNewSocket) { newSocket = value; } } }
        
        #endregion

        #region 变量

        private int port = 0;
        private bool active = false;
        private TcpListener listener = null;
        private Encoding encoding = Encoding.Default;
        /// <summary>
        /// The challenge and the reply for ClientRun's auto-answer; a null challenge turns the
        /// feature off.
        /// </summary>
        private string autoRetRev = null;
        private string autoRetSend = null;
        private int bufSize = 1024;
        /// <summary>
        /// Each Listen run keeps a reference to the list it started with, while Stop swaps a fresh
        /// list into this field.
        /// </summary>
        private List<Socket> socketList = new List<Socket>();
        private int tag = -1;           //标记属性初始值为-1
        private object syncActive = new object();
        #endregion

        #region 方法

        /// <summary>
        /// 启用侦听功能
        /// </summary>
        /// <param name="pt">端口号</param>
        public void Start(int pt)
        {
            // Active reads the flag under syncActive; while listening, a further Start does
            // nothing and raises no OnActive.
            if (!this.Active)
            {
                // This constructor listens on all local IPv4 addresses at port pt.
                listener = new TcpListener(pt);
                port = pt;
                // Null encoding means the raw char-per-byte mapping, and it also disables the
                // auto-reply, which ClientRun checks only when an encoding is set.
                encoding = null;
                try
                {
                    // Set before Listen starts, because its loop ends at once while active is
                    // false.
                    active = true;
                    listener.Start();
                    Thread thd = new Thread(Listen);
                    thd.IsBackground = true;
                    thd.Start();
                    if (OnActive != null)
                        OnActive(this, true);
                }
                catch
                {
                    // Free the port and clear active if listener.Start or the thread start threw.
                    try { listener.Stop(); }
                    catch { }
                    active = false;
                    if (OnActive != null)
                        OnActive(this, false);
                }
            }
        }
        /// <summary>
        /// 启用侦听功能
        /// </summary>
        /// <param name="pt">端口号</param>
        /// <param name="bsize">单次数据收发数据量</param>
        public void Start(int pt, int bsize)
        {
            if (!this.Active)
            {
                // Stored before delegating, and Stop puts it back to 1024.
                bufSize = bsize;
                Start(pt);
            }
        }
        /// <summary>
        /// 启用侦听功能
        /// </summary>
        /// <param name="pt">端口号</param>
        /// <param name="e">通讯数据编码方案</param>
        public void Start(int pt, Encoding e)
        {
            if (!this.Active)
            {
                listener = new TcpListener(pt);
                port = pt;
                encoding = e;
                try
                {
                    active = true;
                    listener.Start();
                    Thread thd = new Thread(Listen);
                    thd.IsBackground = true;
                    thd.Start();
                    if (OnActive != null)
                        OnActive(this, true);
                }
                catch
                {
                    try { listener.Stop(); }
                    catch { }
                    active = false;
                    if (OnActive != null)
                        OnActive(this, false);
                }
            }
        }
        /// <summary>
        /// 启用侦听功能
        /// </summary>
        /// <param name="pt">端口号</param>
        /// <param name="e">通讯数据编码方案</param>
        /// <param name="bsize">单次数据收发数据量</param>
        public void Start(int pt, Encoding e, int bsize)
        {
            if (!this.Active)
            {
                bufSize = bsize;
                Start(pt, e);
            }
        }
        /// <summary>
        /// 启用侦听功能
        /// </summary>
        /// <param name="pt">端口号</param>
        /// <param name="e">通讯数据编码方案</param>
        /// <param name="autoRev">接收通讯质询暗语</param>
        /// <param name="autoSend">回复通讯暗语</param>
        public void Start(int pt, Encoding e, string autoRev, string autoSend)
        {
            if (!this.Active)
            {
                // The challenge is compared after decoding with e; if e is null, these values are
                // kept but ClientRun never uses them.
                autoRetRev = autoRev;
                autoRetSend = autoSend;
                Start(pt, e);
            }
        }
        /// <summary>
        /// 启用侦听功能
        /// </summary>
        /// <param name="pt">端口号</param>
        /// <param name="e">通讯数据编码方案</param>
        /// <param name="bsize">单次数据收发数据量</param>
        /// <param name="autoRev">接收通讯质询暗语</param>
        /// <param name="autoSend">回复通讯暗语</param>
        public void Start(int pt, Encoding e, int bsize, string autoRev, string autoSend)
        {
            if (!this.Active)
            {
                autoRetRev = autoRev;
                autoRetSend = autoSend;
                bufSize = bsize;
                Start(pt, e);
            }
        }
        /// <summary>
        /// 停止侦听功能
        /// </summary>
        public void Stop()
        {
            if (active)
            {
                // Clearing active first means Listen ends when the close makes AcceptSocket throw,
                // and client threads skip their own close because Listen closes their sockets.
                active = false;
                try { listener.Server.Close(); }
                catch { }
                // A Start right after Stop gets its own listener and client list, which the
                // ending listen thread leaves alone.
                listener = null;
                socketList = new List<Socket>();
                autoRetRev = null;
                autoRetSend = null;
                // Resets the overload-only settings, so a later plain Start inherits none of them.
                bufSize = 1024;
            }
        }
        /// <summary>
        /// 关闭某个客户端连接
        /// </summary>
        /// <param name="socket">客户端通讯接口</param>
        public void CloseConnection(Socket socket)
        {
            try { socket.Close(); }
            catch { }
        }
        /// <summary>
        /// Encodes with the server's encoding, or one byte per char when it is null, and returns
        /// false on any exception without closing the socket; CloseConnection does the closing.
        /// </summary>
        public bool Send(Socket socket, string msg)
        {
            try
            {
                if (encoding != null)
                    socket.Send(encoding.GetBytes(msg.ToCharArray()));
                else
                {
                    byte[] bmsg = new byte[msg.Length];
                    for (int c = 0; c < msg.Length; c++)
                        bmsg[c] = (byte)msg[c];
                    socket.Send(bmsg);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region 侦听线程

        private void Listen()
        {
            // Local copies keep this run on its own listener and list after Stop nulls or replaces
            // the fields.
            TcpListener lst = listener;
            List<Socket> sockets = socketList;
            while (active)
            {
                Socket newSocket = null;
                try
                {
                    // Blocks until a client arrives or the listening socket is closed.
                    newSocket = lst.AcceptSocket();
                    newSocket.SendBufferSize = bufSize;
                    newSocket.ReceiveBufferSize = bufSize;
                    Thread thd = new Thread(ClientRun, 0x40000);    //设置线程堆栈大小为 256k
                    // Locked because ClientRun threads remove sockets from the list under a lock
                    // on the list.
                    lock (sockets) { sockets.Add(newSocket); }
                    thd.IsBackground = true;

                    #region 线程中访问新连接的Socket

                    // Set immediately before Start; the next client is accepted only once
                    // ClientRun has taken this one and cleared it.
                    NewSocket = newSocket;
                    thd.Start();
                    // Polls every millisecond until ClientRun has cleared NewSocket, so OnConnect
                    // runs only after the client's thread holds its socket.
                    while (NewSocket != null)
                        Thread.Sleep(1);

                    #endregion

                    if (OnConnect != null)
                        OnConnect(this, newSocket);
                }
                catch
                {
                    // An accept failure, including the one Stop causes, ends the server; a failed
                    // setup or OnConnect handler drops only its own client.
                    if (newSocket == null)
                        break;
                    // If ClientRun has already started, this close makes its read fail, so that
                    // thread ends and raises OnDisconnect.
                    try { newSocket.Close(); }
                    catch { }
                }
            }
            // Only a run that Stop has not replaced clears active and the listener.
            if (listener == lst)
                active = false;
            try
            {
                // Closes a copy of the list, since each ClientRun removes its socket when it ends.
                Socket[] copy;
                lock (sockets) { copy = sockets.ToArray(); }
                foreach (Socket sock in copy)
                {
                    try { sock.Close(); }
                    catch { }
                }
            }
            catch { }
            if (listener == lst)
                listener = null;
            // Raised at the end of every run, whether Stop or an accept error ended it.
            if (OnDeactive != null)
                OnDeactive(this);
        }
        #endregion

        #region 客户端线程

        private void ClientRun()
        {
            Socket thisClientSocket = null;
            try
            {

                #region 线程中访问新连接的Socket

                    // Read at once and cleared, so Listen may accept the next client.
                    thisClientSocket = NewSocket;
                    NewSocket = null;

                #endregion

                // Both conditions are checked only between reads; a blocked Receive returns only
                // when data comes or the socket is closed.
                while (thisClientSocket.Connected && active)
                {
                    try
                    {
                        byte[] buf = new byte[bufSize];
                        int rnum = thisClientSocket.Receive(buf);
                        if (rnum == 0) break;
                        // The whole decoded chunk must equal autoRetRev: with the challenge
                        // "ping", a chunk "ping" is answered and goes to OnTest, while "pingping",
                        // or "pi" and "ng" arriving as two chunks, go to OnReceive.
                        if (autoRetRev != null && encoding != null && encoding.GetString(buf, 0, rnum) == autoRetRev)
                        {
                            // A null reply still raises OnTest, without sending anything.
                            if (autoRetSend != null)
                                thisClientSocket.Send(encoding.GetBytes(autoRetSend));
                            if (OnTest != null)
                                OnTest(this, thisClientSocket);
                        }
                        else
                        {
                            if (OnReceive != null)
                            {
                                if (encoding != null)
                                {
                                    OnReceive(this, thisClientSocket, encoding.GetString(buf, 0, rnum));
                                }
                                else
                                {
                                    StringBuilder sb = new StringBuilder();
                                    for (int a = 0; a < rnum; a++)
                                        sb.Append((char)buf[a]);
                                    OnReceive(this, thisClientSocket, sb.ToString());
                                }
                            }
                        }
                    }
                    catch
                    {
                        // A failed read or send, or an exception from an OnTest or OnReceive
                        // handler, ends this client's thread.
                        break;
                    }
                }
            }
            catch { }
            if (active)     //如果不是因为停止服务而断开
            {
                // The server closes the socket itself only here; when Stop ended the run, Listen
                // has already closed it.
                try { thisClientSocket.Disconnect(false); }
                catch { }
                try { thisClientSocket.Close(); }
                catch { }
            }
            // Raised for every client thread that ends, including those whose sockets Listen
            // closed on stop.
            if (OnDisconnect != null)
                OnDisconnect(this, thisClientSocket);
            List<Socket> sockets = socketList;
            lock (sockets) { sockets.Remove(thisClientSocket); }
        }
        #endregion
    }
}
