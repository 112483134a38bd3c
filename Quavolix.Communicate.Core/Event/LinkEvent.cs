using Quavolix.Communicate.Core.LinkToken;

namespace Quavolix.Communicate.Core.Event
{
    /// <summary>
    /// 收到Socket连接事件代理
    /// </summary>
    /// <param name="socketLink">Socket连接</param>
    public delegate void LinkEvent(SocketLinkToken socketLink);
}
