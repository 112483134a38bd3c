/*
 * Session state named Request that adds one Communicate action with resend on overtime, or throws
 * when the session's command has no target. Unlike ExceteState and ResponseState, an empty target
 * is an error here rather than a case that adds nothing.
 */
using System;
using System.Collections.Generic;
using Quavolix.Communicate.Core.Session;

namespace Quavolix.Communicate.Component.Session
{
    public class RequestState : BaseSessionState
    {
        public RequestState()
            : base("Request")
        {

        }

        public override List<BaseAction> ApplyAction()
        {
            if (!string.IsNullOrEmpty(Session.Command.SessionTarget))
            {
                // FlagA decides only WaitforOvertime: when it is set the action waits for
                // overtime, and when it is clear the action does not wait.
                if (Session.FlagA)
                {
                    ActionList.Add(new SessionAction()
                    {

                        ActionType = "Communicate",
                        ActionSession = Session,
                        OvertimeResend = true,
                        WaitforOvertime = true
                    });
                }
                else
                {
                    ActionList.Add(new SessionAction()
                    {

                        ActionType = "Communicate",
                        ActionSession = Session,
                        OvertimeResend = true,
                        WaitforOvertime = false
                    });
                }
            }
            else
            {
                throw new Exception("Session.Command.SessionTarget为空，不去下一步RequestState:Action");
            }
            return ActionList;
        }
    }
}
