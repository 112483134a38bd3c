using Quavolix.Communicate.Core.Event;
using Quavolix.Communicate.Core.Package;

namespace Quavolix.Communicate.Core.Interface
{
    /// <summary>
    /// 协议会话适配器接口
    /// </summary>
    public interface ISessionAdapter
    {
        /// <summary>
        /// 接收协议会话事件
        /// </summary>
        event SessionEvent RecieveSession;

        /// <summary>
        /// 收到解包数据事件
        /// </summary>
        event PacketEvent RecievePacket;

        /// <summary>
        /// 收到解包数据处理函数
        /// </summary>
        /// <param name="serverIdentity">服务端标识</param>
        /// <param name="packetentity">数据包体</param>
        void OnRecievePacket(string serverIdentity, PackageEntity packetentity);

        /// <summary>
        /// 接收协议会话处理函数
        /// </summary>
        /// <param name="session">协议会话对象</param>
        /// <param name="target">Session触发对象</param>
        void OnRecieveSession(ISession session, string target);
    }
}
