/*
 * Connects to a TCP server and hands all reading to an AReceiveHandle, leaving this class to
 * connect, send and close. A ConnectServer overload opens the TcpClient, sizes both socket buffers
 * and raises OnConnect. It then blocks until RevHandle is set and runs that handle's Receive on a
 * background thread. ConnSocket exposes the connected socket, and nothing here passes the socket
 * to the handle. DisConnect and ForceDisConnect only set the handle's errDown and close the
 * socket.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObraRix.Tcp
{
    public class SyncClientSocket
    {
        #region 事件

        #region 声明
        /// <summary>
        /// 有客户端连接网络时的处理委托类型
        /// </summary>
        public delegate void conncetDelegate(SyncClientSocket cs, bool hasConn);
		#endregion

		#region 定义

		/// <summary>
		/// 有客户端连接网络时的处理事件
		/// </summary>
		public event conncetDelegate OnConnect = null;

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
        /// 获取与服务器连接的通讯接口
        /// </summary>
        public Socket ConnSocket { get { return client.Client; } }
		/// <summary>
		/// 获取或设置接收数据处理类型
		/// </summary>
		public AReceiveHandle RevHandle { get { return revHandle; } set { revHandle = value; } }

		#endregion

		#region 变量

		private TcpClient client = null;
		private bool active = false;
		private Encoding encoding = Encoding.Default;
		private int bufSize = 1024;
		private string host = "";
		private int port = 0;
		private int tag = -1;						//标记属性初始值为-1
		private AReceiveHandle revHandle = null;	//接收数据处理类型
		private Object syncRevHandle = new Object();
		#endregion

		#region 方法

		/// <summary>
		/// 连接服务器
		/// </summary>
		/// <param name="ht">服务器主机名或IP地址</param>
		/// <param name="pt">服务器端口号</param>
		public void ConnectServer(string ht, int pt)
        {
            try
            {
                // Null encoding makes Send write each char's low byte, so "A" goes out as 0x41.
                encoding = null;
                client = new TcpClient();
                client.Connect(ht, pt);
                // Stored before OnConnect, so a handler reads this connection's host and port.
                host = ht;
                port = pt;
                // Applied to both socket buffers, as the servers do for each client.
                client.Client.SendBufferSize = bufSize;
                client.Client.ReceiveBufferSize = bufSize;
                active = true;
                // A handler can set RevHandle here, before the wait below checks it.
                if (OnConnect != null)
                    OnConnect(this, true);
                // Polls every 10 ms; ConnectServer does not return until some code, on this or
                // another thread, sets RevHandle.
                while (RevHandle == null)
				Thread.Sleep(10);
                // The thread is bound to the handle set at this moment, and replacing RevHandle
                // later does not change what runs.
                Thread thd = new Thread(revHandle.Receive);
                thd.IsBackground = true;
                thd.Start();
            }
            catch
            {
                // Any exception from Connect through the thread start lands here, including one
                // from an OnConnect handler, so a handler may be called with true and then with
                // false.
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
            // Stored before connecting and kept for later connects, since nothing resets it.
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
            try
            {
                encoding = e;
                client = new TcpClient();
                client.Connect(ht, pt);
                host = ht;
                port = pt;
                client.Client.SendBufferSize = bufSize;
                client.Client.ReceiveBufferSize = bufSize;
                active = true;
                if (OnConnect != null)
                    OnConnect(this, true);
                while (RevHandle == null)
                    Thread.Sleep(10);
                Thread thd = new Thread(revHandle.Receive);
                thd.IsBackground = true;
                thd.Start();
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
            bufSize = bSize;
            ConnectServer(ht, pt, e);
        }
        /// <summary>
        /// 断开连接
        /// </summary>
        public void DisConnect()
        {
            // Needs RevHandle to be set, or this line throws; errDown is left for the handle's own
            // use, since this class never reads it.
            RevHandle.errDown = false;
            try { client.Client.Close(); }
            catch { }
        }
        /// <summary>
        /// 强行断开连接
        /// </summary>
        public void ForceDisConnect()
        {
            // True marks the close as forced for the handle.
            RevHandle.errDown = true;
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
                // A failed send also closes the connection before returning false.
                try { client.Client.Close(); }
                catch { }
                return false;
            }
        }
        #endregion
    }
}
