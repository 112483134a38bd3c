/*
 * Keeps one SendQueue per target MN, IP and port and routes each outgoing command to it.
 * SendPackage creates the queue and its connection on first use and pushes the session. An empty
 * queue raises its finish event, and OnFinshSendQueue then disposes and removes it, so the next
 * command to that target opens a new connection.
 */
#region using
using System;
using System.Collections.Generic;
using Quavolix.Communicate.AutoMonitorControl.Entities;
using Quavolix.Communicate.AutoMonitorControl.Event;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Core.Interface;
#endregion

namespace Quavolix.Communicate.AutoMonitorControl.LinkManger
{
    /// <summary>
    /// 链路管理类自动监测
    /// 链路发送者
    /// </summary>
    public class AutoMonitorControlLinkManger
    {
        public Dictionary<string, SendQueue> sendQueueDic;//链路的key

        /// <summary>
        /// 新执行sender类
        /// </summary>
        public AutoMonitorControlLinkManger()
        {
            sendQueueDic = new Dictionary<string, SendQueue>();         
        }

        /// <summary>
        /// 发送一个数据包，由任务分配器分配任务
        /// 1.判断队列是否存在
        /// 1.1:不存在，建立队列，添加队列，执行send操作
        /// 1.2:存在,添加队列并执行发送操作       
        /// </summary>
        /// <param name="session">包含包数据，处理状态</param>
        /// <param name="entity">包含IP和端口信息</param>
        public void SendPackage(ISession session, RmtCtrlCmdTskListEntity entity)
        {
            try
            {
                //创建链路key，将MN、IP地址和端口作为关键字
                string queueKey = string.Format("{0}{1}:{2}", session.MN, entity.Ip, entity.Port.ToString());
                // Finished queues are removed on another thread, so the dictionary is only used
                // under its lock.
                lock (sendQueueDic)
                {
                    // The SendQueue constructor connects synchronously and rethrows on failure;
                    // the catch below logs this, and nothing is added for that key.
                    if (!sendQueueDic.ContainsKey(queueKey))
                    {
                        //新建链路
                        SendQueue squeue = new SendQueue(session.MN, System.Net.IPAddress.Parse(entity.Ip), entity.Port);
                        //为新链路，添加链路事件
                        squeue.FinshSendQueueEvent += OnFinshSendQueue;
                        sendQueueDic.Add(queueKey, squeue);
                    }
                    // SendQueue.DoSend sends DatagramCurrent, so it has to be set before
                    // PushQueue.
                    session.DatagramCurrent = entity.Cmd_text;
                    // PushQueue runs DoSend at once while this lock is held, so the first send
                    // happens on this thread.
                    sendQueueDic[queueKey].PushQueue(session);
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write(ex.Message + "  " + ex.StackTrace);
            }
        }

        /// <summary>
        /// 结束发送队列的处理事件
        /// </summary>
        /// <param name="SendQueuekey"></param>
        void OnFinshSendQueue(string SendQueuekey)
        {
            lock (sendQueueDic)
            {
                if (sendQueueDic.ContainsKey(SendQueuekey))
                {
                    // Dispose comes before Remove, so the timer and the link are closed while the
                    // lock that SendPackage also takes is still held.
                    sendQueueDic[SendQueuekey].Dispose();
                    sendQueueDic.Remove(SendQueuekey);
                }
            }

        }
    }
}
