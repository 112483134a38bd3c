using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Core.Package;
using Quavolix.Communicate.Core.LinkToken;

namespace Quavolix.Communicate.Core.Event
{
    /// <summary>
    /// 数据事件代理
    /// </summary>
    /// <param name="session">协议会话</param>
    public delegate void DataEvent(ISession session);
}
