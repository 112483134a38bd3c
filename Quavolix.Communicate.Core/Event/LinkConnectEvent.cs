namespace Quavolix.Communicate.Core.Event
{
    /// <summary>
    /// 连接对端事件代理
    /// </summary>
    public delegate void LinkConnectEvent();
}
