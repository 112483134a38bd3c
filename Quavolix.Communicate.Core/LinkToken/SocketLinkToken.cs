using System;
using System.Net.Sockets;
using System.Text;

using Quavolix.Communicate.Common.Buffer;

namespace Quavolix.Communicate.Core.LinkToken
{
    /// <summary>
    /// Wraps one peer socket with its receive buffer and last-traffic time; the socket is not
    /// created here and must be assigned before Send or Dispose is useful.
    /// </summary>
    public class SocketLinkToken : IDisposable
    {
        /// <summary>
        /// 名称，服务端/客户端
        /// </summary>
        private string m_ServerIdentity;

        /// <summary>
        /// 对端标识
        /// </summary>
        private string m_identity;

        /// <summary>
        /// 客户端/服务端 Socket连接
        /// </summary>
        private Socket m_ConnectSocket = null;

        /// <summary>
        /// 单Socket接收缓冲区大小对象
        /// </summary>
        private ByteBuffer m_dataBuffer;

        /// <summary>
        /// 最近一次通信时间
        /// </summary>
        private DateTime? m_lastDataTrans;

        /// <summary>
        /// 名称，服务端/客户端
        /// </summary>
        public string ServerIdentity
        {
            get { return m_ServerIdentity; }
            set { m_ServerIdentity = value; }
        }

        /// <summary>
        /// 对端标识
        /// </summary>
        public string Identity
        {
            get { return m_identity; }
            set { m_identity = value; }
        }

        /// <summary>
        /// 客户端/服务端 Socket连接
        /// </summary>
        public Socket ConnectSocket
        {
            get { return m_ConnectSocket; }
            set { m_ConnectSocket = value; }
        }

        /// <summary>
        /// 单Socket接收缓冲区大小对象
        /// </summary>
        public ByteBuffer DataBuffer
        {
            get { return m_dataBuffer; }
            set { m_dataBuffer = value; }
        }

        /// <summary>
        /// 最近一次通信时间
        /// </summary>
        public DateTime? LastDataTrans
        {
            get { return m_lastDataTrans; }
            set { m_lastDataTrans = value; }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="capacity">单Socket缓冲区大小(单位：字节)</param>
        public SocketLinkToken(int capacity)
        {
            this.DataBuffer = new ByteBuffer(capacity);
        }

        /// <summary>
        /// 发送出数据包到协议对端
        /// </summary>
        /// <param name="package">要发送的数据包内容</param>
        /// <returns>成功发送字节数</returns>
        public int Send(string package)
        {
            // A null package returns -1 without touching the socket, so callers can tell it apart
            // from a zero-byte send.
            if (package == null) return -1;
            // Text is sent as UTF-8, so the byte count returned can exceed the string length for
            // non-ASCII characters.
            byte[] dataPack = Encoding.UTF8.GetBytes(package);
            try
            {
                // Send may return fewer bytes than requested; the count is passed back rather than
                // looping to send the rest.
                return this.ConnectSocket.Send(dataPack, 0, dataPack.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        /// <summary>
        /// 释放资源
        /// </summary>
        public virtual void Dispose()
        {
            // Any exception, including a null socket, is swallowed, so a second Dispose call fails
            // silently.
            try
            {
                // Shutdown runs before Disconnect, which leaves the socket unconnected; if either
                // throws, the remaining steps, including clearing the buffer and time, are skipped.
                this.ConnectSocket.Shutdown(SocketShutdown.Both);
                this.ConnectSocket.Disconnect(false);
                this.ConnectSocket.Close();
                this.ConnectSocket.Dispose();
                this.ConnectSocket = null;
                this.DataBuffer.Clear();
                this.LastDataTrans = null;
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// Socket连接，对应协议对端
    /// </summary>
    public class SocketLink : SocketLinkToken
    {
        /// <summary>
        /// The receive array is 16 times this size and the data buffer 32 times, so 16384 and 32768
        /// bytes.
        /// </summary>
        public const int bufferSize = 1024;

        /// <summary>
        /// 是否进行了安全策略文件校验
        /// </summary>
        public bool isPolicyed = false;

        /// <summary>
        /// 标识
        /// </summary>
        public string handle = string.Empty;

        /// <summary>
        /// 协议对端Socket连接
        /// </summary>
        public Socket clientSocket = null;
        
        /// <summary>
        /// 接收数据缓冲区
        /// </summary>
        public byte[] buffer = new byte[bufferSize * 16];
        
        /// <summary>
        /// 数据缓冲区
        /// </summary>
        public ByteBuffer dataBuffer = new ByteBuffer(bufferSize * 32);

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="capacity">单Socket缓冲区大小(单位：字节)</param>
        public SocketLink(int capacity)
            : base(capacity)
        {
        }

        /// <summary>
        /// 断开Link
        /// </summary>
        public void Close()
        {
            // Close leaves clientSocket assigned, so a later Dispose will try to shut it down
            // again and log the error.
            try
            {
                this.clientSocket.Shutdown(SocketShutdown.Both);
                this.clientSocket.Close();
                GC.SuppressFinalize(this.clientSocket);

                this.LastDataTrans = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("socket.close====" + ex.ToString());
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public override void Dispose()
        {
            // Overrides the base Dispose, so it also runs when called through SocketLinkToken or
            // IDisposable.
            try
            {
                // Buffers are dropped before the socket is closed, so they are cleared even if
                // shutdown throws.
                this.dataBuffer = null;
                this.buffer = null;
                // The null check allows Dispose after Close or on a link that never got a socket.
                if (this.clientSocket != null)
                {
                    this.clientSocket.Shutdown(SocketShutdown.Both);
                    this.clientSocket.Close();
                    GC.SuppressFinalize(this.clientSocket);
                    this.clientSocket = null;
                }

                this.LastDataTrans = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("socket.close====" + ex.ToString());
            }
        }
    }
}
