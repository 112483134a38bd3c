/*
 * Buffers packets bound for one target endpoint and one MN, and sends them over a socket from a
 * background loop. Push adds to the live queue. When the queue reaches the configured CacheCount,
 * it is swapped for an empty one and saved as a cache file whose name goes into FileList. The loop
 * started by the constructor waits until the link manager marks the target usable, then opens a
 * socket. It sends cached files oldest first, then the live queue, and repeats every few seconds.
 * Send failures drop the socket and retry later; Dispose ends the loop and saves what is still
 * queued.
 */
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Core.LinkToken;
using Quavolix.Communicate.Config.Entity;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolix.Communicate.Config;

namespace Quavolix.Communicate.Component.Transmit
{
    /// <summary>
    /// 转发call
    /// </summary>
    public class TransmitQueue : ITransmitQueue, IDisposable
    {
        private string mN;
        /// <summary>
        /// 监测站MN号
        /// </summary>
        public string MN
        {
            get { return this.mN; }
            set { this.mN = value; }
        }
        private IPEndPoint targertIPEndPoint;
        /// <summary>
        /// 目标链路
        /// </summary>
        public IPEndPoint TargertIPEndPoint
        {
            get { return this.targertIPEndPoint; }
            set { this.targertIPEndPoint = value; }
        }
        /// <summary>
        /// 待发送转发消息的队列
        /// </summary>
        private ConcurrentQueue<string> waitSendQueue;
        /// <summary>
        /// 数据入队，达到缓存数量时保存为文件
        /// </summary>
        public void Push(string package)
        {
            // The full queue is saved after leaving the lock, so writing the file does not block
            // other Push calls.
            ConcurrentQueue<string> fullQueue = null;
            lock (ojb_Lock)
            {
                // Enqueued under the lock, so no packet lands in a queue already swapped out and
                // saved.
                WaitSendQueue.Enqueue(package);
                // With CacheCount 100, the push that brings the pending count to 100 triggers the
                // swap, and all 100 packets go to one file.
                if (WaitSendQueue.Count >= tc.CacheCount)
                {
                    fullQueue = WaitSendQueue;
                    WaitSendQueue = new ConcurrentQueue<string>();
                }
            }
            if (fullQueue != null)
            {
                // saveQueue also lists the file in FileList.
                saveQueue(fullQueue);
            }
        }
        /// <summary>
        /// Replaced only under ojb_Lock, by Push and Dispose. Start reads it without the lock, so
        /// it may be sending from a queue that is being swapped out.
        /// </summary>
        private ConcurrentQueue<string> WaitSendQueue
        {
            get { return this.waitSendQueue; }
            set { this.waitSendQueue = value; }
        }

        private ConcurrentQueue<string> fileList;
        /// <summary>
        /// 未发送队列数据存储文件队列
        /// </summary>
        public ConcurrentQueue<string> FileList
        {
            get { return this.fileList; }
            set { this.fileList = value; }
        }
        /// <summary>
        /// Supplies CacheCount, the live-queue size that triggers saving to a file.
        /// </summary>
        TransmitConfig tc = ConfigManager.GetTransmitConfig();

        private object ojb_Lock = new object();
        /// <summary>
        /// Set by Dispose on another thread; volatile so the loop sees the change.
        /// </summary>
        private volatile bool _Disposed;
        public TransmitQueue(string mn, IPEndPoint ipendpoint)
        {
            this.MN = mn;
            this.TargertIPEndPoint = ipendpoint;
            this.FileList = new ConcurrentQueue<string>();
            this.WaitSendQueue = new ConcurrentQueue<string>();
            // The target is registered with TansmitClientLinkManger before the loop reads Links
            // for it.
            TansmitClientLinkManger.RegistIPEndPoint(this.TargertIPEndPoint);
            Action action = Start;
            // Runs Start on a thread-pool thread until Dispose ends its loop.
            action.BeginInvoke(null, null);
        }
        /// <summary>
        /// 转发数据
        /// </summary>
        private void Start()
        {
            SocketLinkToken slt = null;
            while (!_Disposed)
            {
                // 创建socket连接
                if (slt == null)
                {
                    // While the link manager flags this target as unusable, check again every 30
                    // seconds.
                    if (!TansmitClientLinkManger.Links[TargertIPEndPoint.ToString()])
                    {
                        Thread.Sleep(30000);
                        continue;
                    }
                    try
                    {
                        slt = TansmitClientLinkManger.GetSocket(TargertIPEndPoint);
                    }
                    catch (Exception)
                    {
                        ExceptionLogger.Write("建立转发链路失败" + TargertIPEndPoint.ToString());
                        Thread.Sleep(30000);
                        continue;
                    }


                }

                // 发送缓存队列包
                if (FileList != null)
                {
                    while (true)
                    {
                        if (FileList.Count == 0)
                        {
                            break;
                        }
                        string fileName = string.Empty;
                        try
                        {
                            // Peek, not dequeue: the name stays at the head until its file is sent
                            // and deleted. A failure midway therefore sends the whole file again
                            // on the next link, including packets already delivered.
                            FileList.TryPeek(out fileName);
                            ConcurrentQueue<string> cacheQueue = TranmitCacheManger.GetQueue(fileName);
                            send(cacheQueue, slt);
                            TranmitCacheManger.DelQueue(fileName);
                            FileList.TryDequeue(out fileName);
                        }
                        catch (Exception ex)
                        {
                            ExceptionLogger.Write("转发发送缓存报文失败:" + ex.ToString());
                            // The socket is dropped, and the live queue is skipped on this pass.
                            slt.Dispose();
                            slt = null;
                            Thread.Sleep(30000);
                            break;
                        }
                    }
                }

                // A failed cache file dropped the link; it is made again on the next pass.
                if (slt == null)
                {
                    continue;
                }
                // 发送待发送的所有包
                try
                {
                    // A failure leaves the unsent packet at the head of the live queue. The link
                    // is rebuilt after 10 seconds plus the 3-second pause.
                    send(WaitSendQueue, slt);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write(ex.ToString());
                    slt.Dispose();
                    slt = null;
                    Thread.Sleep(10000);
                }
                // Pause between passes, so new packets can wait about this long before sending
                // starts.
                Thread.Sleep(3000);
            }
            // Once Dispose has ended the loop, any open socket is closed.
            if (slt != null)
            {
                slt.Dispose();
            }
        }
        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="packagesQueue"></param>
        private void send(ConcurrentQueue<string> packagesQueue, SocketLinkToken slt)
        {
            // Sends one packet every 200 ms until the queue is empty, so 50 queued packets take
            // about 10 seconds.
            if (packagesQueue != null && packagesQueue.Count > 0)
            {
                while (true)
                {
                    if (packagesQueue.Count > 0)
                    {
                        string temp = string.Empty;
                        try
                        {
                            // Push may save this queue to a file at the same time: each packet is
                            // peeked and dequeued under the queue's lock, so it is sent or saved once.
                            lock (packagesQueue)
                            {
                                //将待转发的队列的数据取出来
                                packagesQueue.TryPeek(out temp);

                                // When MN is not empty, a packet lacking Datagram.Tail gets CRLF
                                // appended on the wire only.
                                if (temp != null && this.MN != string.Empty && temp.IndexOf(Datagram.Tail, 0) < 0)
                                {
                                    temp = string.Format("{0}\r\n", temp);
                                }
                                // If Send throws, TryDequeue is not reached, so the packet stays
                                // first for the next try; the exception goes to Start.
                                slt.Send(temp);

                                packagesQueue.TryDequeue(out temp);
                            }
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }
                    else
                    {
                        break;
                    }
                    Thread.Sleep(200);
                }
            }
        }
        /// <summary>
        /// 保存队列
        /// </summary>
        /// <param name="queue">包队列</param>
        /// <returns>文件名</returns>
        private string saveQueue(ConcurrentQueue<string> queue)
        {
            // The name format address_port_MN_guid.txt is what TransmitManger's constructor splits
            // on '_' to rebuild this queue's key after a restart.
            string fileName = string.Format("{0}_{1}_{2}_{3}.txt", this.TargertIPEndPoint.Address.ToString(), this.TargertIPEndPoint.Port.ToString(), this.MN, Guid.NewGuid().ToString());
            try
            {
                TranmitCacheManger.SaveQueue(queue, fileName);
                // The name is listed only after the save succeeds; a failed save throws to the
                // caller.
                FileList.Enqueue(fileName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return fileName;
        }
        /// <summary>
        /// 释放请求
        /// </summary>
        public void Dispose()
        {
            // Stops the send loop, and saves the live queue swapped out, so its packets are sent
            // once, from the file.
            _Disposed = true;
            ConcurrentQueue<string> liveQueue;
            lock (ojb_Lock)
            {
                liveQueue = this.WaitSendQueue;
                this.WaitSendQueue = new ConcurrentQueue<string>();
            }
            // Saved even when empty, and its name is added to FileList.
            this.saveQueue(liveQueue);
        }
    }
}
