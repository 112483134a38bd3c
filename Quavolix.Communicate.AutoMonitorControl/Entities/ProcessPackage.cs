/*
 * Queue entry of SendQueue: the session to send, whether it has been sent and when. DoSend
 * compares the send time with TimeOut to drop an entry that got no answer.
 */
using Quavolix.Communicate.Core.Interface;
using System;

namespace Quavolix.Communicate.AutoMonitorControl.Entities
{
    /// <summary>
    /// 需要处理的数据包对象,只有9011才有时间
    /// </summary>
    public class ProcessPackage
    {
        public ISession session;
        /// <summary>
        /// 最后一次发送的时间,只有9011指令的时候需要用到
        /// </summary>
        public DateTime LastSendTime;
        /// <summary>
        /// 是否已发送
        /// </summary>
        public bool IsSend;

        public ProcessPackage(ISession s)
        {
            session = s;
        }
    }
}
