/*
 * Session state named Data that, when the session's FlagA is set, adds a Respond action that
 * resends on overtime without waiting; otherwise it returns the action list unchanged.
 */
using System.Collections.Generic;
using Quavolix.Communicate.Core.Session;

namespace Quavolix.Communicate.Component.Session
{
    public class DataState : BaseSessionState
    {
        public DataState()
            : base("Data")
        {
        }

        public override List<BaseAction> ApplyAction()
        {
            if (Session.FlagA)
            {
                ActionList.Add(new SessionAction()
                {
                   
                    ActionType = "Respond",
                    ActionSession = Session,
                    OvertimeResend = true,
                    WaitforOvertime = false
                });
            }
            return ActionList;
        }
    }
}
