using Quavolix.Communicate.Core.Package;
using Quavolix.Communicate.Core.LinkToken;
using Quavolix.Communicate.Core.Interface;

namespace Quavolix.Communicate.Core.Event
{
    /// <summary>
    /// 收到或发出Session事件代理
    /// </summary>
    /// <param name="session">收到或发出的Session对象</param>
    /// <param name="target">session的目标(上位机StorePostion/小时数据"Hour")</param>
    public delegate void SessionEvent(ISession session, string target);
}
