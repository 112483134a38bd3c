/*
 * Session state named Excete that adds a Communicate action, resending on overtime without
 * waiting, only when the session's command names a target. Session.Command must be non-null
 * because it is always read.
 */
using System.Collections.Generic;
using Quavolix.Communicate.Core.Session;

namespace Quavolix.Communicate.Component.Session
{
    public class ExceteState : BaseSessionState
    {
        public ExceteState()
            : base("Excete")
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
