/*
 * Session state named Response that adds one Communicate action, resending on overtime without
 * waiting, when the session's command names a target; with an empty or null target, the list is
 * returned unchanged.
 */
using System.Collections.Generic;
using Quavolix.Communicate.Core.Session;

namespace Quavolix.Communicate.Component.Session
{
    public class ResponseState : BaseSessionState
    {
        public ResponseState()
            : base("Response")
        {

        }

        public override List<BaseAction> ApplyAction()
        {
            if (!string.IsNullOrEmpty(Session.Command.SessionTarget))
            {
                ActionList.Add(new SessionAction()
                {

                    ActionType = "Communicate",
                    ActionSession = Session,
                    OvertimeResend = true,
                    WaitforOvertime = false
                });
            }
            return ActionList;
        }
    }
}
