using System.Net.Sockets;

using Quavolix.Communicate.Core.LinkToken;
using Quavolix.Communicate.Core.Event;
using Quavolix.Communicate.Common.Buffer;
namespace Quavolix.Communicate.Core.Interface
{
    /// <summary>
    /// 链路管理器接口
    /// </summary>
    public interface ILinkManager
    {
        /// <summary>
        /// 名称，服务端/客户端
        /// </summary>
        string ServerIdentity { get; }

        /// <summary>
        /// 收到上位机数据包事件
        /// </summary>
        event PacketEvent RecievePacket;

        /// <summary>
        /// 收到上位机原始报文事件
        /// </summary>
        event OriginalPackagesCatchEvent OriginalPackagesCatch;

        /// <summary>
        /// 收到链路对象处理函数
        /// </summary>
        /// <param name="socketLink">Socket连接</param>
        void OnRecieveLink(SocketLinkToken socketLink);

        /// <summary>
        /// 收到报文处理函数
        /// </summary>
        /// <param name="serverIdentity">服务端标识</param>
        /// <param name="packete">数据包体</param>
        void OnRecievePacket(string serverIdentity, Package.PackageEntity packete);

        /// <summary>
        /// 对端连接
        /// </summary>
        /// <param name="identity">对端标识</param>
        /// <param name="socket">Socket连接</param>
        void RegistLink(string identity, Socket socket);

        /// <summary>
        /// 查找连接
        /// </summary>
        /// <param name="identity">对端标识</param>
        /// <returns>成功查找则返回Socket连接</returns>
        Socket FindLink(string identity);

        /// <summary>
        /// 移除连接
        /// </summary>
        /// <param name="identity">对端标识</param>
        void RemoveLink(string identity);
    }
}
