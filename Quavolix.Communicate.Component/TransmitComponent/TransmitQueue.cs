/*
 * Forwards packets to one target endpoint over TCP from a background loop. Push adds packets to a
 * live queue; when the queue reaches the configured cache count it is swapped for a new one and
 * saved to a cache file, whose name goes into FileList. The loop waits until the link manager
 * reports the target reachable, then connects and sends the cache files in FileList order, then
 * the live queue. On a send failure it drops the connection and retries later. Dispose stops the
 * loop and saves the packets still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Transmit;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Core.Interface;

namespace Quavolix.Communicate.Component.TransmitComponent
{
    /// <summary>
    /// 转发队列,每一个转发目标IP,生成一个队列
    /// 线程负责将队列中的数据发送到同一个IP
    /// 队列超长时数据存储到硬盘上
    /// 待队列空闲后再次发送
    /// </summary>
    public class TransmitQueue : ITransmitQueue, IDisposable
    {
        private TransmitConfig tc = ConfigManager.GetTransmitConfig();
        public TransmitQueue(IPEndPoint ipendpoint)
        {
            TargertIPEndPoint = ipendpoint;
            FileList = new ConcurrentQueue<string>();
            WaitSendQueue = new ConcurrentQueue<string>();
            // Registration creates the status entry that Start reads through the indexer before
            // each connect attempt.
            TansmitClientLinkManger.RegistIPEndPoint(TargertIPEndPoint);

            Action start = new Action(Start);
            // Runs Start on a thread-pool thread, so the constructor returns at once.
            start.BeginInvoke(null, null);
        }

        /// <summary>
        /// Set by Dispose; the loop checks it once per round, so the thread stops only after the
        /// current round and its sleeps.
        /// </summary>
        private volatile bool _Disposed;

        private void Start()
        {
            Core.LinkToken.SocketLinkToken sltoken = null;
            while (!_Disposed)
            {
                if (sltoken == null)
                {
                    // The status comes from the link manager's 10-second probe, so a new target
                    // waits here until it has been probed.
                    if (!TansmitClientLinkManger.Links[TargertIPEndPoint.ToString()])
                    {
                        System.Threading.Thread.Sleep(30000);
                        continue; //没有链路，30秒后尝试连接
                    }

                    try
                    {
                        sltoken = TansmitClientLinkManger.GetSocket(TargertIPEndPoint); //拿到一个真正可用的Socket
                    }
                    catch (Exception)
                    {
                        ExceptionLogger.Write("建立转发链路失败" + TargertIPEndPoint.ToString());
                        System.Threading.Thread.Sleep(30000);
                        continue;
                    }
                }

                // Cache files are sent before the live queue, oldest saved file first.
                if (FileList!= null)
                {
                    while (true)
                    {
                        if (FileList.Count == 0)
                        {
                            break;
                        }
                        else
                        {
                            string strFileName = string.Empty;
                            try
                            {
                                // The file name stays at the head until its packets are sent and
                                // the file is deleted. A failure therefore retries the same file
                                // on the next connection and sends its already-sent packets again.
                                FileList.TryPeek(out strFileName);
                                ConcurrentQueue<string> _cqueue = TranmitCacheManger.GetQueue(strFileName);
                                send(_cqueue, sltoken);
                                TranmitCacheManger.DelQueue(strFileName);
                                FileList.TryDequeue(out strFileName);
                            }
                            catch (Exception ex)
                            {
                                ExceptionLogger.Write("转发发送缓存报文失败:" + ex.ToString());
                                sltoken.Dispose();
                                sltoken = null;
                                Thread.Sleep(30000);
                                break;
                            }
                        }
                    }
                }
                //缓存文件发送失败时链路已断开，下一轮重新建立
                if (sltoken == null)
                {
                    continue;
                }
                try
                {
                    send(WaitSendQueue, sltoken);
                }
                catch (Exception ex)
                {
                        ExceptionLogger.Write(ex.ToString());
                        sltoken.Dispose();
                        sltoken = null;
                        Thread.Sleep(10000);
                }
                
                // Pause between rounds.
                System.Threading.Thread.Sleep(3000);
            }
            if (sltoken != null)
            {
                sltoken.Dispose();
            }
        }

        /// <summary>
        /// Each packet is peeked, sent and then dequeued under the queue's lock. A failed Send
        /// leaves the packet at the head of the queue, and the exception goes back to Start, which
        /// drops the link.
        /// </summary>
        private void send(ConcurrentQueue<string> packagesQueue, Core.LinkToken.SocketLinkToken slt)
        {
            if (packagesQueue != null && packagesQueue.Count > 0)
            {
                while (true)
                {
                    if (packagesQueue.Count > 0)
                    {
                        string Package = string.Empty;
                        try
                        {
                            //Push可能同时把本队列存为文件：每包在队列锁内取出，只发送或只保存一次
                            lock (packagesQueue)
                            {
                                packagesQueue.TryPeek(out Package);
                                // When MN is set and the packet lacks the datagram tail, CRLF is
                                // appended to the text sent; the queued packet itself is not
                                // changed.
                                if (Package != null && MN != string.Empty && (Package.IndexOf(Config.Entity.Datagram.Tail, 0) < 0))
                                {
                                    Package = string.Format("{0}\r\n", Package);
                                }
                                slt.Send(Package);
                                packagesQueue.TryDequeue(out Package);
                            }
                        }
                        catch (Exception ex)
                        { throw ex; }
                    }
                    else
                    {
                        break;
                    }
                    // Leaves a 200 ms gap between packets.
                    Thread.Sleep(200);
                }
            }
        }

        private string saveQueue(ConcurrentQueue<string> queue)
        {
            string _fileName = string.Format("{0}_{1}_{2}_{3}.txt", TargertIPEndPoint.Address.ToString(), TargertIPEndPoint.Port.ToString(), MN, Guid.NewGuid().ToString());
            try
            {
                TranmitCacheManger.SaveQueue(queue, _fileName);
                // The name is enqueued only after a successful save, so Start never looks for a
                // file that was not written.
                FileList.Enqueue(_fileName);
            }
            catch (Exception ex)
            { throw ex; }
            return _fileName;
        }

        public void Dispose()
        {
            //停止发送线程，并把换下的待发送队列存为文件，只从文件发送一次
            _Disposed = true;
            ConcurrentQueue<string> liveQueue;
            lock (ojb_Lock)
            {
                liveQueue = WaitSendQueue;
                WaitSendQueue = new ConcurrentQueue<string>();
            }
            saveQueue(liveQueue);
        }

        public string MN { get; set; }

        private object ojb_Lock = new object();
        public void Push(string package)
        {
            ConcurrentQueue<string> needSave = null;
            lock (ojb_Lock)
            {
                //在锁内入队，换下并保存的队列不会再收到数据
                WaitSendQueue.Enqueue(package);
                // With a CacheCount of 1000, the 1000th queued packet triggers the swap. The full
                // queue is saved outside the lock, so other Push callers do not wait on file I/O.
                if (WaitSendQueue.Count >= tc.CacheCount)
                {
                    needSave = WaitSendQueue;
                    WaitSendQueue = new ConcurrentQueue<string>();
                }
            }
            if (needSave != null)
            {
                //saveQueue已把文件加入FileList
                saveQueue(needSave);
            }
        }

        public IPEndPoint TargertIPEndPoint { get; set; }

        /// <summary>
        /// Swapped by Push and Dispose under ojb_Lock; Start reads it without that lock.
        /// </summary>
        private ConcurrentQueue<string> WaitSendQueue { get; set; }

        /// <summary>
        /// Names of the cache files waiting to be sent, in the order they were saved.
        /// </summary>
        public ConcurrentQueue<string> FileList { get; set; }
    }
}
