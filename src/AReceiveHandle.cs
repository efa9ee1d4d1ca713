using System.Text;

namespace ObraRix.Tcp
{
    /// <summary>
    /// Base for a pluggable per-connection receive loop; Receive runs on its own background thread
    /// started by the server or client.
    /// </summary>
    public abstract class AReceiveHandle
    {
        #region 数据

        /// <summary>
        /// Holds the handle's own defaults; the servers and clients copy nothing into these fields,
        /// so a subclass sets its socket, and its buffer size and encoding where they differ.
        /// </summary>
        protected int bufSize = 1024;
        protected Encoding encoding = Encoding.Default;
        protected System.Net.Sockets.Socket socket = null;
        protected string recStr = "";

        #endregion

        #region 属性

        /// <summary>
        /// Set by SyncClientSocket before it closes the socket: false on DisConnect, true on
        /// ForceDisConnect.
        /// </summary>
        public bool errDown;

        #endregion

        #region 方法

        public abstract void Receive();

        #endregion
    }
}
