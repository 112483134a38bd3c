/*
 * Keeps one TCP link to a "host:port" address for forwarding packets and passes received bytes to
 * subscribed handlers. The constructor connects at once, and every SendDataStr first calls
 * Connect, which reconnects only when _IsConnected is false. The send, receive and connect
 * callbacks clear that flag on errors, so a broken link is rebuilt on the next send. Connect
 * blocks on connectDone until ConnectCallback signals it, then starts the receive loop, where each
 * read is appended to the link's dataBuffer and handed to every ReceivePacket handler.
 */
using Quavolix.Communicate.Component.Log;
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolix.Communicate.Core.LinkToken;
using Quavolix.Communicate.Common.Buffer;

namespace Quavolix.Communicate.Component.Redis
{
    public class RedisTransmitClient
    {
        #region 属性

        public string _IP = string.Empty;
        public int _Port = 0;
        public SocketLink _SocketLink;
        /// <summary>
        /// Set by ConnectCallback and cleared by any failure or by Disconnect; Connect relies on it
        /// without probing the socket.
        /// </summary>
        public bool _IsConnected;

        public OnReceivePacket ReceivePacket;

        /// <summary>
        /// Shared between Connect and ConnectCallback to turn the asynchronous connect into a
        /// blocking one.
        /// </summary>
        public ManualResetEvent connectDone = new ManualResetEvent(false);

        
        public RedisTransmitClient(string ipport)
        {
            // Expects "host:port"; a missing or non-numeric port makes the index or parse throw
            // out of the constructor.
            var tmpip = ipport.Split(':');
            _IP = tmpip[0];
            _Port = int.Parse(tmpip[1]);

            Connect();

        }

        #endregion

        #region 连接
        public void Connect()
        {
            // When the flag is set, only a log line is written and the current link is kept.
            if (_IsConnected)
            {
                OperationLogger.Write("连接前判断是否连接通畅：通畅 " + _IP + " " + _Port);
            }
            else
            {
                OperationLogger.Write("连接前判断是否连接通畅：不通畅 " + _IP + " " + _Port);
                try
                {
                    // Closes any old socket before a new one replaces it.
                    Disconnect();

                    // Only the first resolved address is tried, on an IPv4 TCP socket.
                    IPHostEntry hostEntry = Dns.Resolve(_IP);
                    IPAddress firstAddress = hostEntry.AddressList[0];
                    IPEndPoint endPoint = new IPEndPoint(firstAddress, _Port);

                    if (_SocketLink != null)
                    {
                        _SocketLink.Dispose();
                    }
                    _SocketLink = new SocketLink(8192);
                    _SocketLink.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    // Reset before starting so a signal left by an earlier attempt cannot release
                    // the wait early; WaitOne has no timeout, so Connect waits for the callback
                    // however long the connect takes.
                    connectDone.Reset();
                    _SocketLink.clientSocket.BeginConnect(endPoint, ConnectCallback, _SocketLink);
                    connectDone.WaitOne();

                    // Receiving starts only after a successful connect; a failure is thrown to the
                    // catch below, so Connect reports errors only through the log.
                    if (_IsConnected)
                        Receive(_SocketLink);
                    else
                        throw new Exception("连接失败！");
                }
                catch (Exception ex)
                {
                    _IsConnected = false;
                    ExceptionLogger.Write(string.Format("与服务器({0}:{1})建立连接失败..." + ex.Message, _IP, _Port.ToString()));
                }
            }
        }

        public void Disconnect()
        {
            try
            {
                _IsConnected = false;
                // Only a connected socket is closed; the flag is cleared either way.
                if (_SocketLink != null && _SocketLink.clientSocket.Connected)
                { _SocketLink.Close(); }
            }
            catch (Exception ex)
            {
                _IsConnected = false;
                ExceptionLogger.Write(string.Format("与服务器({0}.{1})断开连接时出错..." + ex.Message, _IP, _Port.ToString()));
            }
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                SocketLink socketLink = (SocketLink)ar.AsyncState;
                socketLink.clientSocket.EndConnect(ar);
                _IsConnected = true;
                OperationLogger.Write(string.Format("成功与服务器({0}:{1})建立连接...", _IP, _Port.ToString()));
            }
            catch (SocketException sex)
            {
                _IsConnected = false;
                // Error code 10054 gets its own log message; the flag is cleared for every socket
                // error.
                if (10054 == sex.ErrorCode)
                    ExceptionLogger.Write(string.Format("与服务器({0}:{1})建立连接时被拒绝..." + sex.Message, _IP, _Port.ToString()));
                else
                    ExceptionLogger.Write(string.Format("与服务器({0}:{1})建立连接回调失败..." + sex.Message, _IP, _Port.ToString()));
            }
            catch (Exception ex)
            {
                 ExceptionLogger.Write("RedisTransmitClient 连接失败" + ex.Message);
            }
            finally
            {
                // Signalled on every outcome, so Connect never waits on a callback that failed.
                connectDone.Set();
            }

        }

        #endregion

        #region 发送

        /// <summary>
        /// Returns true once the send is started, not once it is done; a failure found later in
        /// SendCallback only clears the flag and shows up as a reconnect on the next call. A throw
        /// while starting, such as after a failed connect, returns false.
        /// </summary>
        public bool SendDataStr(string data)
        {
            Connect();
            try
            {
                // The UTF-8 bytes of the whole string are sent in one call, with no framing added.
                byte[] byteData = Encoding.UTF8.GetBytes(data);
                _SocketLink.clientSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, SendCallback, _SocketLink);
                
                OperationLogger.Write("redis转发数据：" + data);
            }
            catch (Exception ex)
            {
                _IsConnected = false;
                ExceptionLogger.Write("发送数据异常：" + ex.Message + "数据报文：" + data);
                return false;
            }
            return true;
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                SocketLink socketLink = (SocketLink)ar.AsyncState;
                int readlen = socketLink.clientSocket.EndSend(ar);
                // Zero bytes sent is taken to mean the server has gone.
                if (readlen == 0)
                {
                    _IsConnected = false;//目标服务器已经断开。
                    ExceptionLogger.Write(string.Format("目标服务器断开了链接{0}:{1}", _IP, _Port.ToString()));
                }
            }
            catch (SocketException sex)
            {
                _IsConnected = false;
                if (10054 == sex.ErrorCode)
                    ExceptionLogger.Write("发送数据时被拒绝..." + sex.Message);
                else
                    ExceptionLogger.Write("发送数据时出错：" + sex.Message);
            }
            catch (Exception ex)
            {
                _IsConnected = false;
                ExceptionLogger.Write("发送数据时异常..." + ex.Message);
            }
        }
        #endregion

        #region 接收

        /// <summary>
        /// 接收数据
        /// </summary>
        private void Receive(SocketLink socketLink)
        {
            try
            {
                // Reads at most 1024 bytes per call into the link's buffer, always from offset 0.
                _SocketLink.clientSocket.BeginReceive(socketLink.buffer, 0, 1024, SocketFlags.None, ReceiveCallback, socketLink);
            }
            catch (Exception ex)
            {
                _IsConnected = false;
                ExceptionLogger.Write(string.Format("接收服务器({0}:{1})数据失败..." + ex.Message, _IP, _Port.ToString()));
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            SocketLink socketLink = (SocketLink)ar.AsyncState;
            Socket handler = socketLink.clientSocket;
            try
            {
                int readlen = handler.EndReceive(ar);
                if (readlen > 0)
                {
                    // The chunk is copied into dataBuffer before the next read reuses buffer;
                    // handlers read from dataBuffer.
                    socketLink.dataBuffer.Append(socketLink.buffer, 0, readlen);
                    if (ReceivePacket != null)
                    {
                        foreach (OnReceivePacket item in ReceivePacket.GetInvocationList())
                        {
                            // Each handler is started on its own, since BeginInvoke takes a
                            // single target; each call runs on a thread-pool thread while the
                            // next receive is already posted, so handlers can run at the same time
                            // against the same dataBuffer.
                            item.BeginInvoke(socketLink, ReceivePacketCallback, item);
                        }
                    }
                    handler.BeginReceive(socketLink.buffer, 0, 1024, SocketFlags.None, ReceiveCallback, socketLink);
                }
                else
                {
                    // The server closed the link: close it too, so the next send connects again.
                    _IsConnected = false;
                    socketLink.Close();
                }
            }
            catch (SocketException sex)
            {
                _IsConnected = false;
                if (10054 == sex.ErrorCode)
                {
                    // On error 10054 the socket is closed only while it still reports being
                    // connected.
                    if (handler != null && handler.Connected == true)
                        socketLink.Close();
                    ExceptionLogger.Write("服务器主动断开链接SocketException" + sex.ErrorCode.ToString() + sex.ToString());
                }
                else
                    ExceptionLogger.Write("链接异常断开SocketException:" + sex.Message);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write("链接异常断开" + ex.Message);
                _IsConnected = false;
            }
        }

        private void ReceivePacketCallback(IAsyncResult ar)
        {
            try
            {
                OnReceivePacket sv = (OnReceivePacket)ar.AsyncState;
                // EndInvoke rethrows what the handler threw, which is how a handler's error
                // reaches the log here.
                sv.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                // A handler's error says nothing about the link, which stays up.
                ExceptionLogger.Write("处理回应报文出错" + ex.Message);
                return;
            }
            //本处不清空。应该由处理地方清空。
        }
        #endregion

        #region 回收资源

        /// <summary>
        /// Disconnects and frees the link; any error, including one from a link that was never
        /// created, is logged rather than thrown.
        /// </summary>
        internal void Dispose()
        {
            try
            {
                Disconnect();
                _SocketLink.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write("回收转发连接出错" + ex.ToString());
            }

        }
        #endregion
    }
}
