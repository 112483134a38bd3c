/*
 * Forwards received packet batches to TCP targets through one TransmitQueue per ip:port. At
 * construction it rebuilds queues from the files in the cache directory and hands each file name
 * to its target's queue. Every batch except the Send type is pushed to all configured global
 * targets and to the targets that TransmitList holds for the batch's device. Dispose disposes
 * every queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Core.Interface;
using Log = Quavolix.Communicate.Component.Log;

namespace Quavolix.Communicate.Component.TransmitComponent
{
    /// <summary>
    /// 转发组件
    /// </summary>
    public class TransmitMangerComponent : ITransmitManger, IDisposable
    {
        /// <summary>
        /// 转发IP端口对应的发送队列
        /// </summary>
        ConcurrentDictionary<String, TransmitQueue> QueueDic;

        /// <summary>
        /// Read once per instance. It supplies the list of global targets.
        /// </summary>
        private TransmitConfig tc = ConfigManager.GetTransmitConfig();

        public TransmitMangerComponent()
        {
            QueueDic = new ConcurrentDictionary<string, TransmitQueue>();

            // Null when the cache directory does not exist, in which case no queue is created
            // here.
            List<string> FileList = TranmitCacheManger.GetFileList();
            if (FileList != null)
            {
                foreach (var fileName in FileList)
                {
                    try
                    {
                        //测试文件名字是127.0.0.1_8109.config
                        string[] network = fileName.Split('_');
                        string ip = network[0];
                        string port = network[1];
                        string dictKey = string.Format("{0}:{1}", ip, port);
                        // Several files for the same target share one queue, and each file name is
                        // added to that queue's FileList.
                        if (!QueueDic.ContainsKey(dictKey))
                        {
                            IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(ip), Int32.Parse(port));
                            TransmitQueue transmitQueue = new TransmitQueue(ipEndPoint);
                            QueueDic.AddOrUpdate(
                                dictKey,
                                transmitQueue,
                                (dickey, value) =>
                                {
                                    if (value != transmitQueue)
                                    {
                                        value = transmitQueue;
                                    }
                                    return value;
                                });
                        }

                        QueueDic[dictKey].FileList.Enqueue(fileName);
                    }
                    catch (Exception ex)
                    {
                        Log.ExceptionLogger.Write("转发反序列化出错，请检查序列化文件是否存在或名称正确" + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// 接收处理报文
        /// </summary>
        /// <param name="serverIdentity"></param>
        /// <param name="MN"></param>
        /// <param name="packageType"></param>
        /// <param name="originalPackages"></param>
        public void OnOriginalPackagesCatch(String serverIdentity, String MN, String packageType, StringBuffer originalPackages)
        {
            // Batches of the Send type are never forwarded.
            if (packageType == Log.PackageType.Send)
            {
                return;
            }
            // MN is ignored, so every device goes to the same configured list. A null list is
            // skipped.
            var ipPortList = getTargertIPPortALL(MN);
            if (ipPortList != null)
                pushToQueue(ipPortList, MN, originalPackages);

            ipPortList = null;
            // Never null. A device without rules gives an empty list, so nothing is pushed.
            ipPortList = getTargertIPPort(MN);
            if (ipPortList != null)
                pushToQueue(ipPortList, MN, originalPackages);
        }

        /// <summary>
        /// 进队列
        /// </summary>
        /// <param name="ipPortList"></param>
        /// <param name="MN"></param>
        /// <param name="originalPackages"></param>
        private void pushToQueue(List<IPEndPoint> ipPortList, String MN, StringBuffer originalPackages)
        {
            foreach (var item in ipPortList)
            {
                var dictKey = item.ToString().ToString();
                //一个目标只建一个队列：建队列会启动发送线程
                lock (QueueDic)
                {
                    if (!QueueDic.ContainsKey(dictKey))
                    {
                        QueueDic.TryAdd(dictKey, new TransmitQueue(item));
                    }
                }

                // Read outside the lock. Entries are only ever added in this class, so the key
                // found or added above is still present.
                TransmitQueue queue = QueueDic[dictKey];
                // Packets are pushed in buffer order. A target listed both globally and for the
                // device receives the batch twice, once from each call.
                for (int index = 0; index < originalPackages.Count; index++)
                {
                    queue.Push(originalPackages[index]);
                }
            }
        }

        private List<IPEndPoint> getTargertIPPortALL(String MN)
        {
            List<IPEndPoint> list = tc.AllTransmitIPAndPointList;
            return list;
        }

        private List<IPEndPoint> getTargertIPPort(String MN)
        {
            List<IPEndPoint> list = new List<IPEndPoint>();
            if (TransmitList.TransmitMNDic_IPEndPoint.ContainsKey(MN))
            {
                // Copies the current endpoints, so later rule changes do not affect this batch.
                list = new List<IPEndPoint>(TransmitList.TransmitMNDic_IPEndPoint[MN].Values);
            }
            return list;
        }

        public void Dispose()
        {
            try
            {
                // A queue that throws ends the loop, and queues after it are not disposed because
                // the exception is rethrown.
                foreach (var ltz in QueueDic.Values)
                {
                    ltz.Dispose();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
