using System;

using Quavolix.Communicate.Core.Interface;

namespace Quavolix.Communicate.Core.Session
{
    /// <summary>
    /// 协议动作状态
    /// </summary>
    public class DoActionState
    {
        /// <summary>
        /// 未执行
        /// </summary>
        public const int DoAction_UnExecuted = -1;

        /// <summary>
        /// 交互成功并等候
        /// </summary>
        public const int DoAction_SuccessAndWait = 1;

        /// <summary>
        /// 交互失败
        /// </summary>
        public const int DoAction_Failure = 0;

        /// <summary>
        /// 同步完成
        /// </summary>
        public const int DoAction_Finish = 2;
    }

    /// <summary>
    /// 协议交互动作基类
    /// </summary> 
    public class BaseAction : IDisposable
    {
        /// <summary>
        /// 交互
        /// </summary>
        public const string Communicate = "Communicate";

        /// <summary>
        /// 应答
        /// </summary>
        public const string Respond = "Respond";

        /// <summary>
        /// 重发次数
        /// </summary>
        private int resendTimes;

        /// <summary>
        /// 动作执行结果
        /// </summary>
        private int doActionResult;

        /// <summary>
        /// 动作执行时间
        /// </summary>
        private DateTime doactiontime;

        /// <summary>
        /// 动作类型
        /// </summary>
        private string actionType;

        /// <summary>
        /// 是否等候
        /// </summary>
        private bool waitforOvertime;

        /// <summary>
        /// 是否在超时后进行重发
        /// </summary>
        private bool overtimeResend;

        /// <summary>
        /// 协议会话对象
        /// </summary>
        private ISession actionSession;

        /// <summary>
        /// 重发次数
        /// </summary>
        public int ResendTimes
        {
            // Counts resends; it starts at 0 and is not capped here.
            get { return resendTimes; }
            set { resendTimes = value; }
        }

        /// <summary>
        /// 动作执行结果
        /// </summary>
        public int DoActionResult
        {
            // Holds one of the DoActionState constants; it starts as DoAction_UnExecuted (-1), so
            // 0 means a failure, not the default.
            get { return doActionResult; }
            set { doActionResult = value; }
        }

        /// <summary>
        /// 动作执行时间
        /// </summary>
        public DateTime doActionTime
        {
            // It defaults to DateTime.MinValue until it is set, so a timeout check against it
            // would treat an unexecuted action as long overdue.
            get { return doactiontime; }
            set { doactiontime = value; }
        }

        /// <summary>
        /// 动作类型
        /// </summary>
        public string ActionType
        {
            // Expected to hold Communicate or Respond, though any string is accepted.
            get { return actionType; }
            set { actionType = value; }
        }

        /// <summary>
        /// 是否等候
        /// </summary>
        public bool WaitforOvertime
        {
            // When true, the action waits for a reply until timeout; OvertimeResend then decides
            // whether it is sent again.
            get { return waitforOvertime; }
            set { waitforOvertime = value; }
        }

        /// <summary>
        /// 是否在超时后进行重发
        /// </summary>
        public bool OvertimeResend
        {
            get { return overtimeResend; }
            set { overtimeResend = value; }
        }

        /// <summary>
        /// 协议会话对象
        /// </summary>
        public ISession ActionSession
        {
            get { return actionSession; }
            set { actionSession = value; }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public BaseAction()
        {
            this.ResendTimes = 0;
            this.DoActionResult = DoActionState.DoAction_UnExecuted;
        }
        
        /// <summary>
        /// 释放资源
        /// </summary>
        public virtual void Dispose()
        {
            // Drops only the session reference, so the session's lifetime belongs to whoever
            // created it.
            this.ActionSession = null;
        }
    }
}
