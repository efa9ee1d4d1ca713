using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObraRix.Tcp
{
    /// <summary>
    /// Server variant that hands each accepted socket to an AReceiveHandle instead of reading it
    /// itself.
    /// </summary>
    public class SyncServerSocket
    {
        #region 事件

        #region 声明
        /// <summary>
        /// 启用侦听服务时的处理委托类型
        /// </summary>
        public delegate void activeDelegate(SyncServerSocket sr, bool actived);
        /// <summary>
        /// 停止连接时的处理委托类型
        /// </summary>
        public delegate void deactiveDelegate(SyncServerSocket sr);
        /// <summary>
        /// 有新客户端连接时的处理委托类型
        /// </summary>
        public delegate void conncetDelegate(SyncServerSocket sr, Socket socket);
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
        /// <summary>
        /// 获取或设置接收数据处理类型
        /// </summary>
        public AReceiveHandle RevHandle { get { lock (syncActive) { return revHandle; } } set { lock (syncActive) { revHandle = value; } } }
		/// <summary>
		/// 获取缓冲区大小
		/// </summary>
		public int BufSize { get { return bufSize; } }
        #endregion

        #region 变量

        private int port = 0;
        private bool active = false;
        private TcpListener listener = null;
        private Encoding encoding = Encoding.Default;
        private int bufSize = 1024;
        private List<Socket> socketList = new List<Socket>();
        private int tag = -1;           //标记属性初始值为-1
        private AReceiveHandle revHandle = null; //接收数据处理类型
        private Object syncActive = new Object();
        private Object syncRevHandle = new Object();
        private Object syncBufSize = new Object();
        #endregion

        #region 方法

        /// <summary>
        /// 启用侦听功能
        /// </summary>
        /// <param name="pt">端口号</param>
        public void Start(int pt)
        {
            // Start is a no-op while listening, so a second call cannot replace the listener.
            if (!this.Active)
            {
                listener = new TcpListener(pt);
                port = pt;
                // A null encoding selects the one-byte-per-char path in Send, so this overload
                // never uses Encoding.Default.
                encoding = null;
                try
                {
                    // Set before the listen thread starts, because Listen exits at once when
                    // active is false.
                    active = true;
                    listener.Start();
                    Thread thd = new Thread(Listen);
                    thd.IsBackground = true;
                    thd.Start();
                    // OnActive(true) may fire after the listen thread has already accepted a
                    // client.
                    if (OnActive != null)
                        OnActive(this, true);
                }
                catch
                {
                    // Stop the listener so a failed start does not keep the port bound, and clear
                    // active so a later Start listens.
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
                // bufSize is set only when idle, and the chained Start reads it when it creates
                // each socket.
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
                    thd.Name = "server_socket_listen";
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
        /// 停止侦听功能
        /// </summary>
        public void Stop()
        {
            // Closing the listening socket makes AcceptSocket throw, which ends Listen and makes
            // it close every client.
            if (active)
            {
                active = false;
                try { listener.Server.Close(); }
                catch { }
                // A Start right after Stop gets its own listener and client list, which the
                // ending listen thread leaves alone.
                listener = null;
                socketList = new List<Socket>();
                // The size goes back to the default so the next Start without a size does not
                // reuse this one.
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
        public bool Send(Socket socket, string msg)
        {
            try
            {
                if (encoding != null)
                    socket.Send(encoding.GetBytes(msg.ToCharArray()));
                else
                {
                    // With no encoding each char is cut to its low byte, e.g. 'A' (0x41) gives
                    // 0x41 but U+4E2D gives 0x2D.
                    byte[] bmsg = new byte[msg.Length];
                    for (int c = 0; c < msg.Length; c++)
                        bmsg[c] = (byte)msg[c];
                    socket.Send(bmsg);
                }
                // True means Socket.Send returned without throwing; its byte count is not checked.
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
            TcpListener lst = listener;
            List<Socket> sockets = socketList;
            while (active)
            {
                Socket newSocket = null;
                try
                {
                    // Blocks until a client arrives, or throws after Stop closes the listener.
                    newSocket = lst.AcceptSocket();
                    // The same bufSize sets both socket buffers, e.g. 1024 bytes each by default.
                    newSocket.SendBufferSize = bufSize;
                    newSocket.ReceiveBufferSize = bufSize;
                    // Sockets closed since the last accept leave the list.
                    sockets.RemoveAll(sock => !sock.Connected);
                    sockets.Add(newSocket);
                    // OnConnect runs first, so the handler can build a RevHandle for this socket.
                    if (OnConnect != null)
                        OnConnect(this, newSocket);
                    // Accepting waits here until some code sets RevHandle, which each client needs
                    // anew, or until Stop ends this run.
                    while (RevHandle == null && listener == lst)
                        Thread.Sleep(10);
                    if (listener != lst)
                        break;
                    Thread thd = new Thread(revHandle.Receive);
                    // Cleared so the next client waits for a fresh handle and does not share this
                    // one's thread.
                    RevHandle = null;
                    thd.Name = "sync_data_handle";
                    thd.IsBackground = true;
                    thd.Start();
                }
                catch
                {
                    // An accept error, including the one Stop causes, ends the loop; a failed
                    // setup or OnConnect handler drops only its own client and any handle set.
                    if (newSocket == null)
                        break;
                    try { newSocket.Close(); }
                    catch { }
                    RevHandle = null;
                }
            }
            // Only a run that Stop has not replaced clears active and the listener.
            if (listener == lst)
                active = false;
            try
            {
                // Every client of this run that is still in the list is closed here.
                foreach (Socket sock in sockets)
                {
                    try { sock.Close(); }
                    catch { }
                }
            }
            catch { }
            if (listener == lst)
                listener = null;
            // OnDeactive runs on the listen thread after all clients are closed.
            if (OnDeactive != null)
                OnDeactive(this);
        }
        #endregion
    }
}
