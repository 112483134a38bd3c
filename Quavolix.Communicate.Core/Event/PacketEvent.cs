using Quavolix.Communicate.Core.Package;

namespace Quavolix.Communicate.Core.Event
{
    /// <summary>
    /// 收到数据包事件代理
    /// </summary>
    /// <param name="packetentity">数据包体</param>
    public delegate void PacketEvent(string serverIdentity, PackageEntity packetentity);
}
