/*
 * Accepts TCP connections on all local addresses and reads from them through a pool of
 * MaxConnectNum preallocated receive slots, each a SocketAsyncEventArgs with its own buffer and
 * link token. The accept loop re-arms itself after every connection: an accepted socket is bound
 * to a popped slot, registered in the pool's active map and given a pending receive. Each receive
 * appends to the token's buffer and raises RecieveLink once the socket has nothing more waiting. A
 * failed or empty receive runs CloseReadSocket, which raises CloseLink and returns the slot. An
 * optional monitor thread disposes links whose last recorded activity is older than
 * DeadConnectMins.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Core;
using Quavolix.Communicate.Core.Event;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Core.LinkToken;

namespace Quavolix.Communicate.Component.Server
{
    public abstract class BaseServer : BaseSocket, IServer, IDisposable
    {
        #region publicConstants

        /// <summary>
        /// Identity strings that the derived servers pass to the constructor; SessionAdapter
        /// compares a packet's source against them to choose a command table.
        /// </summary>
        public const string Equip = "Equip";
        public const string Client = "Client";
        public const string Transmit = "Transmit";

        #endregion

        protected AsyncSocketPool SocketPool; //连接池

        private int _ConnectionNum;
        /// <summary>
        /// Created with MaxConnectNum free counts; in this class only Start takes one and only Stop
        /// gives one back.
        /// </summary>
        private Semaphore _Semaphore;

        public int MaxConnectNum { get; set; }

        public int DeadConnectMins { get; set; }

        private IPEndPoint _ListenIPEndPoint = null;

        public int Default_Buffer_Size = 16384;

        public BaseServer(string serverIdentity, int port, int maxConnectNum, int deadConnectMins,int bufferSize = 16384)
        {
            Default_Buffer_Size = bufferSize;
            MaxConnectNum = maxConnectNum;
            _Semaphore = new Semaphore(MaxConnectNum, MaxConnectNum);
            _ConnectionNum = 0;
            ServerIdentity = serverIdentity;
            DeadConnectMins = deadConnectMins;

            _ListenIPEndPoint = new IPEndPoint(IPAddress.Any, port);

            SocketPool = new AsyncSocketPool(MaxConnectNum);

            // Every slot is built up front. For maxConnectNum 100 and the default size, that is
            // 100 buffers of 16384 bytes, about 1.6 MB. ServerIdentity must already be set here
            // because each token copies it.
            for (int i = 0; i < MaxConnectNum; i++)
            {
                SocketAsyncEventArgs arg = new SocketAsyncEventArgs();
                arg.Completed += new EventHandler<SocketAsyncEventArgs>(OnIOCompleted);
                arg.SetBuffer(new byte[Default_Buffer_Size], 0, Default_Buffer_Size);
                arg.UserToken = new SocketLinkToken(Default_Buffer_Size) { ServerIdentity = ServerIdentity };

                SocketPool.Push(arg);
            }
        }

        /// <summary>
        /// Only receive completions are dispatched, since the slots are used for nothing else in
        /// this class; other operation types fall through with no action.
        /// </summary>
        void OnIOCompleted(object sender, SocketAsyncEventArgs e)
        {
            SocketAsyncOperation op = e.LastOperation;
            switch (op)
            {
                case SocketAsyncOperation.Receive:
                    ProcessReceive(e);
                    break;
            }
        }

        #region Start and Stop

        /// <summary>
        /// Binds and listens with a backlog of MaxConnectNum, takes one semaphore count, then
        /// starts the single accept loop.
        /// </summary>
        public void Start()
        {
            try
            {
                CreateSocket(_ListenIPEndPoint);
                _ConnectionSocket.Listen(MaxConnectNum);

                _Semaphore.WaitOne();
                StartAcceptAsync(null);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write(ex.ToString());
                // The caller must know that nothing listens, e.g. when the port is in use.
                throw;
            }
        }

        /// <summary>
        /// Closing the listening socket stops new connections; links already accepted stay in the
        /// pool and are not closed here.
        /// </summary>
        public void Stop()
        {
            _ConnectionSocket.Close();
            _Semaphore.Release();
        }

        #endregion
        public string ServerIdentity { get; internal set; }

        #region Events
        
        public event LinkEvent RecieveLink;
        public event LinkEvent CloseLink;

        /// <summary>
        /// Raised synchronously on the thread that completed the receive, and before the next
        /// receive is posted, so a slow handler delays further reads on that link.
        /// </summary>
        protected void TriggerRecieveLink(SocketLinkToken socketLink)
        {
            if (RecieveLink != null)
            {
                RecieveLink(socketLink);
            }
        }

        protected void TriggerCloseLink(SocketLinkToken socketLink)
        {
            if (CloseLink != null)
            {
                CloseLink(socketLink);
            }
        }

        #endregion

        #region Accept and Receive

        /// <summary>
        /// Passing null creates the accept args on the first call; ProcessAccept passes the same
        /// args back, so only one accept is pending at a time.
        /// </summary>
        public void StartAcceptAsync(SocketAsyncEventArgs acceptEventArg)
        {
            try
            {
                if (acceptEventArg == null)
                {
                    acceptEventArg = new SocketAsyncEventArgs();
                    acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnAcceptCompleted);
                }
                else
                {
                    // A reused args must have AcceptSocket cleared, or the next accept would try
                    // to reuse the socket just handed to a slot.
                    acceptEventArg.AcceptSocket = null;
                }

                bool willRaiseEvent = _ConnectionSocket.AcceptAsync(acceptEventArg);
                // A false return means the accept finished synchronously and Completed will not
                // fire, so it is processed here. The same holds for each ReceiveAsync check below.
                if (!willRaiseEvent)
                {
                    ProcessAccept(acceptEventArg);
                }
            }
            catch (ObjectDisposedException oex)
            {
                // This is what a closed listening socket raises. Nothing re-arms after it, so the
                // accept loop stops.
                ExceptionLogger.Write(oex.StackTrace + "  " + oex.Message);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write(ex.StackTrace + "  " + ex.Message);
            }
        }

        private void OnAcceptCompleted(object sender, SocketAsyncEventArgs AsyncEventArgs)
        {
            try
            {
                // Logging the peer is best effort: reading RemoteEndPoint can throw, and that must
                // not prevent the accept from being processed.
                DebugLogger.Write(AsyncEventArgs.AcceptSocket.RemoteEndPoint.ToString());
            }
            catch (Exception)
            {
            }
            ProcessAccept(AsyncEventArgs);
        }

        private void ProcessAccept(SocketAsyncEventArgs AsyncEventArgs)
        {
            Socket acceptSocket = AsyncEventArgs.AcceptSocket;
            // Only a connected socket is given a slot; either way, the loop is re-armed at the
            // end.
            if (acceptSocket.Connected)
            {
                SocketAsyncEventArgs readSocket = null;
                try
                {
                    // A null Pop is treated as an exhausted pool, and the new connection is logged
                    // and closed.
                    readSocket = SocketPool.Pop();
                    if (readSocket != null)
                    {
                        ((SocketLinkToken)readSocket.UserToken).ConnectSocket = acceptSocket;
                        // Puts the slot in the active map that the idle monitor scans and
                        // CloseReadSocket later removes it from.
                        SocketPool.AddOrUpdate(readSocket);

                        Interlocked.Increment(ref _ConnectionNum);

                        bool willRaiseEvent = acceptSocket.ReceiveAsync(readSocket);
                        if (!willRaiseEvent)
                        {
                            ProcessReceive(readSocket);
                        }
                    }
                    else
                    {
                        OperationLogger.Write(
                            string.Format("连接池中无可用连接，丢掉Socket连接{0}", acceptSocket.RemoteEndPoint.ToString()));
                        acceptSocket.Close();
                    }
                }
                catch (SocketException ex)
                {
                    // The accept args has no token; the accepted socket names the peer.
                    ExceptionLogger.Write(
                        string.Format("Error when processing data received from {0}:\r\n{1}", acceptSocket.RemoteEndPoint,
                                      ex.ToString()));
                    // A popped slot goes back to the pool, closing the accepted socket.
                    if (readSocket != null) CloseReadSocket(readSocket);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write(string.Format("ProcessAccept错误信息{0},StackTrace={1},TargetSite={2}", ex.Message, ex.StackTrace, ex.TargetSite));
                    if (readSocket != null) CloseReadSocket(readSocket);
                }
            }
            // Re-arming after every accept, successful or not, keeps the server listening.
            // ProcessAccept and StartAcceptAsync call each other until the listening socket is
            // closed.
            StartAcceptAsync(AsyncEventArgs);
        }

        private void ProcessReceive(SocketAsyncEventArgs AsyncEventArgs)
        {
            // Zero bytes with Success means the peer closed its side; that case and any socket
            // error both lead to CloseReadSocket.
            if (AsyncEventArgs.BytesTransferred > 0 && AsyncEventArgs.SocketError == SocketError.Success)
            {
                SocketLinkToken socketLinkToken = AsyncEventArgs.UserToken as SocketLinkToken;
                // Each successful read refreshes the slot's entry, so the monitor does not treat
                // an active link as idle.
                SocketPool.AddOrUpdate(AsyncEventArgs);
                // Bytes are copied out of the slot buffer before the next receive reuses it, so a
                // message larger than one buffer builds up here over several reads.
                socketLinkToken.DataBuffer.Append(AsyncEventArgs.Buffer, AsyncEventArgs.Offset, AsyncEventArgs.BytesTransferred);

                Socket acceptSocket = socketLinkToken.ConnectSocket;
                try
                {
                    // Available is 0 when no more bytes are waiting in the socket, so the buffered
                    // data is passed on only then. For example, if 20000 bytes have all arrived,
                    // they are read as 16384 plus 3616, and RecieveLink is raised once, after the
                    // second read.
                    if (acceptSocket.Available == 0)
                    {
                        TriggerRecieveLink(socketLinkToken);
                    }

                    bool willRaiseEvent = acceptSocket.ReceiveAsync(AsyncEventArgs);
                    if (!willRaiseEvent)
                    {
                        ProcessReceive(AsyncEventArgs);
                    }
                }
                catch (Exception ex)
                {
                    // The link was closed meanwhile (by a handler or the idle monitor): its slot
                    // goes back to the pool.
                    ExceptionLogger.Write(ex.Message);
                    CloseReadSocket(AsyncEventArgs);
                }
            }
            else
            {
                try
                {
                    if (AsyncEventArgs.RemoteEndPoint != null)
                    {
                        OperationLogger.Write("服务器断开的连接：" + AsyncEventArgs.BytesTransferred.ToString() +
                                              "连接的ipport:" + AsyncEventArgs.RemoteEndPoint.ToString() +
                                              "连接状态:" + AsyncEventArgs.SocketError.ToString());
                    }
                }
                catch (Exception)
                {
                }

                CloseReadSocket(AsyncEventArgs);
            }

        }

        private void ProcessError(SocketAsyncEventArgs readSocket)
        {
            CloseReadSocket(readSocket);
        }

        /// <summary>
        /// Returns a slot after its link ends. The token is disposed, the count lowered and
        /// CloseLink raised with the disposed token. The slot is then removed from the active map
        /// before Push, so the monitor stops checking it before it can go to a new connection.
        /// </summary>
        private void CloseReadSocket(SocketAsyncEventArgs readSocket)
        {
            SocketLinkToken socketLinkToken = readSocket.UserToken as SocketLinkToken;
            socketLinkToken.Dispose();

            Interlocked.Decrement(ref _ConnectionNum);

            TriggerCloseLink(socketLinkToken);

            SocketPool.Remove(readSocket);

            SocketPool.Push(readSocket);
        }

        #endregion

        #region Close

        /// <summary>
        /// Tears down the listener only. Afterwards the socket and semaphore fields are null, so
        /// Start, Stop and Dispose must not be called again.
        /// </summary>
        public virtual void Dispose()
        {
            //此块内代码，如果发生异常，将引发线程阻塞
            try
            {
                // Shutdown throws on a listening socket that was never connected, so its failure
                // is ignored and Close still runs.
                _ConnectionSocket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                // ignored
            }
            _ConnectionSocket.Close();
            _ConnectionSocket = null;
            _Semaphore.Close();
            _Semaphore = null;
        }

        #endregion

        #region Monitor

        private System.Action monitor;
        /// <summary>
        /// Runs MonitorSockIsUsed on a thread-pool thread and returns at once; each call starts
        /// another loop that never ends on its own.
        /// </summary>
        public void StartSocketMonitor()
        {
            monitor = new Action(MonitorSockIsUsed);
            monitor.BeginInvoke(null, null);
        }

        public void MonitorSockIsUsed()
        {
            try
            {
                DateTime lastUSetime = DateTime.Now;
                while (true)
                {
                    ConcurrentDictionary<SocketAsyncEventArgs, DateTime> dicSocket = SocketPool.GetDicSocke();
                    if (dicSocket == null)
                    {
                        continue;
                    }

                    for (int i = 0; i < dicSocket.Keys.Count; i++)
                    {
                        try
                        {
                            SocketAsyncEventArgs socketAsyncEventArg = dicSocket.Keys.ElementAt(i);
                            if (socketAsyncEventArg != null)
                            {
                                dicSocket.TryGetValue(socketAsyncEventArg, out lastUSetime);
                                // A link counts as dead once its last recorded time plus
                                // DeadConnectMins has passed. With DeadConnectMins 5, a link last
                                // used at minute 0 is disposed by the first pass after minute 5;
                                // because passes are 60 seconds apart, it may idle for up to about
                                // 6 minutes.
                                if (lastUSetime.AddMinutes(DeadConnectMins) < DateTime.Now)
                                {
                                    // The free-slot figure in the log is MaxConnectNum minus the
                                    // current size of the active map.
                                    OperationLogger.Write(ServerIdentity + ": " +
                                        string.Format("连接池剩余可用连接{1},丢掉长时间不用的Socket连接{0},上次使用时间{2}",
                                                      ((SocketLinkToken)socketAsyncEventArg.UserToken).ConnectSocket
                                                                                                       .RemoteEndPoint.
                                                                                                       ToString(),
                                                      MaxConnectNum - SocketPool.GetDicSocke().Count,
                                                      lastUSetime.ToString("yyyy/MM/dd HH:mm:ss:ffff")));
                                    ((SocketLinkToken)socketAsyncEventArg.UserToken).Dispose();
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // A failure on one entry, such as a link whose socket is already gone,
                            // is logged and the scan moves on to the next entry.
                            ExceptionLogger.Write(ex.Message);
                        }
                    }
                    Thread.Sleep(60000);
                }
            }
            catch (Exception ex)
            {
                // Anything thrown outside the per-entry handler ends the monitor permanently.
                ExceptionLogger.Write(ex.Message);
            }
        }

        #endregion
    }
}
