/*
 * A BaseAction subclass with only an empty constructor, adding no behaviour of its own.
 */
using Quavolix.Communicate.Core.Session;

namespace Quavolix.Communicate.Component.Session
{
    /// <summary>
    /// 3.一次会话交互过程中的有效的交互状态,做用户可定制
    /// </summary>
    public class SessionAction : BaseAction
    {
        public SessionAction()
        {
        }
    }//end SessionAction
}
