using Quavolix.Communicate.Core.Event;
using Quavolix.Communicate.Core.Interface;

namespace Quavolix.Communicate.Core.Interface
{
    /// <summary>
    /// 协议会话管理器接口
    /// </summary>
    public interface ISessionManager
    {
        /// <summary>
        /// 接收协议会话事件
        /// </summary>
        event SessionEvent RecieveSession;

        /// <summary>
        /// 发出协议会话事件
        /// </summary>
        event SessionEvent SendSession;

        /// <summary>
        /// 接收数据包事件
        /// </summary>
        event DataEvent RecieveData;

        /// <summary>
        /// 接收协议会话处理函数
        /// </summary>
        /// <param name="session">协议会话对象</param>
        /// <param name="target">Session触发对象</param>
        void OnRecieveSession(ISession session, string target);
    }
}
