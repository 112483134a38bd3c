#region using
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolix.Communicate.AutoMonitorControl.Event;
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Core.LinkToken;
#endregion

namespace Quavolix.Communicate.AutoMonitorControl.Entities
{
    /// 问题：当有大量数据需要超时，会导致过多线程被堵塞在这里。
    public class SendQueue : IDisposable
    {
        #region Fild

        /// <summary>
        /// mn主站标识
        /// </summary>
        string MN;

        /// <summary>
        /// 目标IP地址
        /// </summary>
        private IPAddress IP;
        /// <summary>
        /// 目标端口
        /// </summary>
        private int Port;
        /// <summary>
        /// 连接目标后得到的令牌 无法重连
        /// </summary>
        private SocketLinkToken slt;
        /// <summary>
        /// 处理队列超时时间
        /// </summary>
        private static int TimeOut = int.Parse(ConfigurationManager.AppSettings["TimeOut"]);
        /// <summary>
        /// One per queue, so each link's receive callback writes into its own 8192-byte buffer.
        /// </summary>
        private byte[] buffer = new byte[8192];
        /// <summary>
        /// 收包缓存，未收完整的包留待下次收包拼接
        /// </summary>
        private ByteBuffer packetBuffer = new ByteBuffer(8192);

        /// <summary>
        /// 定时器
        /// </summary>
        private Timer _Calculagraph = null;
        /// <summary>
        /// 处理队列
        /// </summary>
        private Queue<ProcessPackage> ProcessQueue;
        /// <summary>
        /// 记录最后一次超时的命令时间
        /// </summary>
        private DateTime LastSendTime;

        #endregion

        #region key

        /// <summary>
        /// 队列的key
        /// </summary>
        public string QueueKey
        {
            get
            {
                return string.Format("{0}{1}:{2}", MN, IP.ToString(), Port.ToString());
            }
        }

        #endregion

        #region Event
        /// <summary>
        /// 处理队列的发送全部处理完完毕执
        /// </summary>
        public event FinshSendQueue FinshSendQueueEvent;
        /// <summary>
        /// 收到远程客户端回包事件
        /// </summary>
        private event RecievePackage RecievePackageEvent;
        #endregion

        #region public method

        /// <summary>
        /// 新前置机和客户端，72模式默认
        /// 发送端
        /// </summary>
        /// <param name="mn"></param>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        public SendQueue(string mn, IPAddress ip, int port)
        {
            MN = mn;
            IP = ip;
            Port = port;
            //创建SocketLinkToken，准备连接
            slt = new SocketLinkToken(8192);
            //先创建一个远程链路对象,往哪里发送
            IPEndPoint remoteEndPoint = new IPEndPoint(IP, Port);
            slt.ConnectSocket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            //开始连接远程对象
            try
            {
                // Connect blocks, and a failure propagates so the link manager logs it and creates
                // no queue.
                slt.ConnectSocket.Connect(remoteEndPoint);
                //开始收包(仅接受数据 不处理数据)
                RecievePackageEvent += OnRecievePackage;
                slt.ConnectSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, receiveSocketCallback, slt.ConnectSocket);
                //创建队列
                ProcessQueue = new Queue<ProcessPackage>();
                // Created disabled; DoSend arms it after its first run.
                _Calculagraph = new Timer(DoSend, null, Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception)
            {
                slt.ConnectSocket.Close();
                throw;
            }
        }

        /// <summary>
        /// 每个链路需要一个线程池处理收包，线程池能对应到状态和令牌，应该是线程池自己不断对应的
        /// </summary>
        /// <param name="ar"></param>
        private void receiveSocketCallback(IAsyncResult ar)
        {
            try
            {
                Socket state = (Socket)ar.AsyncState;
                int received = state.EndReceive(ar);
                ar.AsyncWaitHandle.Close();
                // Zero bytes means the remote closed the connection; no further receive is posted.
                if (received <= 0)
                {
                    return;
                }
                #region 触发“收包”事件
                byte[] package = new byte[received];
                // Copied out before the next BeginReceive reuses the buffer.
                Array.Copy(buffer, 0, package, 0, received);
                //处理事件模型，便于日后对应到子程序
                foreach (RecievePackage handler in RecievePackageEvent.GetInvocationList())
                    handler.BeginInvoke(package, null, null);
                #endregion
                // Re-arms reception only after the handlers were started, one receive outstanding
                // at a time.
                state.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, receiveSocketCallback, state);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write(ex.Message);
            }
        }

        /// <summary>
        /// 当接收到完整的数据包时触发
        /// </summary>
        /// <param name="package"></param>
        private void OnRecievePackage(byte[] package)
        {
            StringBuffer originalPackages;
            packetBuffer.Append(package, 0, package.Length);
            // Splits the received bytes into complete packets; a packet cut between two reads stays
            // in packetBuffer until the next read completes it.
            StringBuffer packetList = PackageTool.GetPacketsFromDatagram(packetBuffer, out originalPackages);
            // Entries come in pairs, the data then its frame; each reply is handled once, from its data.
            for (int i = 0; i < packetList.Count; i += 2)
            {
                ISession session = ProtocolTool.ParsSessionFromPacket(packetList[i]);
                AutoMonitorControlBizlogic.DealPackage(session);
                // A 9011 reply with QnRtn "1" keeps the command at the head so the next 9012 or
                // 9013 reply can end it.
                if (session.CN == "9011" && session.QnRtn == "1")
                {
                    continue;
                }
                if (session.CN == "9011" || session.CN == "9012" || session.CN == "9013")//处理状态和响应，需要从处理队列中移除指令
                {
                    try
                    {
                        lock (ProcessQueue)
                        {
                            ProcessPackage firstpacketinqueue = ProcessQueue.Peek();//从缓存中获取此条数据
                            // Only the head can be removed; a reply matching a later QN leaves the
                            // queue unchanged.
                            if (firstpacketinqueue.session.QN == session.QN)//只能peek和dequeue
                            {
                                ProcessQueue.Dequeue();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// 定时执行发送方法
        /// </summary>
        /// <param name="state"></param>
        private void DoSend(object state)
        {
            // Replies, PushQueue and the timer all reach the queue, so a pass runs under its lock.
            lock (ProcessQueue)
            {
                // Stops the timer while the body runs so ticks do not overlap.
                _Calculagraph.Change(Timeout.Infinite, Timeout.Infinite);
                if (ProcessQueue.Count > 0)
                {
                    ProcessPackage processPackage = ProcessQueue.Peek();//不需要DeQueue队列，等待远程机器响应后由下层对象移除
                    if (!processPackage.IsSend)
                    {                   
                        slt.Send(PackageTool.PackDatagramOfPacket(processPackage.session.DatagramCurrent));
                        //标记已发送
                        processPackage.IsSend = true;
                        processPackage.LastSendTime = DateTime.Now;
                    }
                    else
                    {
                        //超时时间判断，如果超时，将次包标记成错误包，移出队列
                        if ((DateTime.Now - processPackage.LastSendTime).TotalSeconds > TimeOut)
                        {
                            // Code 9999 goes into QnRtn if no request reply came, else into ExeRtn,
                            // and is looked up in ResultConfig like a real reply code.
                            if (processPackage.session.QnRtn == string.Empty)
                            {
                                processPackage.session.QnRtn = "9999";
                            }
                            else
                            {
                                processPackage.session.ExeRtn = "9999";
                            }
                            //链路管理,处理数据库
                            AutoMonitorControlBizlogic.DealPackage(processPackage.session);
                            try
                            {
                                //移出队列
                                ProcessQueue.Dequeue();
                            }
                            catch (Exception) { }
                        }
                    }
                }
                else//空队列就触发结束队列事件
                {
                    // An empty queue raises the finish event, which makes the link manager dispose
                    // this queue, so the timer is not re-armed.
                    TriggerFinshSendQueueEvent();
                    return;
                }
                // Re-arms the timer with TimeOut seconds, e.g. a setting of 30 gives 30000 ms.
                _Calculagraph.Change(TimeOut * 1000, TimeOut * 1000);
            }
        }

        /// <summary>
        /// 队列里面的数据是一个公共的事，暂时没有考虑情况，如果队首是9011，且一直超时怎么办
        /// </summary>
        /// <param name="session"></param>
        public void PushQueue(ISession session)
        {
            lock (ProcessQueue)
            {
                ProcessQueue.Enqueue(new ProcessPackage(session));
            }
            // Runs a send pass at once instead of waiting for the timer.
            DoSend(null);
        }

        /// <summary>
        /// 触发发送队列结束事件并处理结束事件委托链表
        /// </summary>
        private void TriggerFinshSendQueueEvent()
        {
            try
            {
                // BeginInvoke needs exactly one subscriber; a null event throws and is swallowed
                // here.
                FinshSendQueueEvent.BeginInvoke(QueueKey, null, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 后事处理
        /// </summary>
        public void Dispose()
        {
            // Detaches finish handlers, then closes the timer and the link.
            foreach (FinshSendQueue func in FinshSendQueueEvent.GetInvocationList())
            {
                this.FinshSendQueueEvent -= func;
            }
            lock (ProcessQueue)
            {
                _Calculagraph.Dispose();
            }
            slt.Dispose();
        }

        #endregion

    }

}
