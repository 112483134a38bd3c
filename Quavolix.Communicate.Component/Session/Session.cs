/*
 * Runs one exchange between a client side and an equipment side as queues of actions per channel.
 * Start finds the session state named by Command, takes its actions and queues them, and
 * Interaction either applies a Notice reply to the head action of a queue or takes in a further
 * session's actions and, for multi-packet exchanges, its values. DoSessionAction walks every queue
 * to send, resend or drop head actions, then raises FinishSession or re-arms the timer for another
 * pass. Interaction and the timer callback use the timer that Start creates, so Start runs first;
 * both events are raised asynchronously through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using Quavolix.Communicate.Core.Event;
using Quavolix.Communicate.Common;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Core.Session;
using Quavolix.Communicate.Core.Data;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Config.Entity;
using Quavolix.Communicate.Common.Collections;

namespace Quavolix.Communicate.Component.Session
{
    /// <summary>
    /// 2.一次会话交互交换数据的载体
    /// </summary>
    public class Session : ISession, IDisposable
    {
        /// <summary>
        /// Loaded once and shared by all sessions; Overtime is read as seconds for timeouts and
        /// timer passes, and ResendCount caps resends.
        /// </summary>
        private static ServerConfig _ServerConfig = ConfigManager.GetServerConfig();
        private static CommandConfig _CommandConfig = ConfigManager.GetCommandConfig();
        /// <summary>
        /// Channel name to FIFO of actions; only the head of each queue is acted on, and each queue
        /// is locked while it is read or changed.
        /// </summary>
        private ConcurrentDictionary<string, Queue<BaseAction>> _ChannelAction = null;
        /// <summary>
        /// Created stopped; DoSessionAction arms it with an Overtime period and stops it again at
        /// the start of each pass.
        /// </summary>
        private Timer _Calculagraph = null;
        public string SessionKey { get; set; }
        public string QN { get; set; }
        public string MN { get; set; }
        public string ST { get; set; }
        public string CN { get; set; }
        public int PNO { get; set; }
        public int PNUM { get; set; }
        public string QnRtn { get; set; }
        public string ExeRtn { get; set; }
        public string SessionSource { get; set; }
        public string DatagramCurrent { get; set; }
        public string PW { get; set; }
        public bool FlagA { get; set; }
        public bool FlagD { get; set; }
        public string FlagV { get; set; }
        /// <summary>
        /// Time the last packet of a multi-packet exchange arrived, used for the packet timeout in
        /// DoSessionAction.
        /// </summary>
        private DateTime PNUMLastTime;
        /// <summary>
        /// Packets counted so far; it stays -1 until Start sees FlagD with a positive PNUM.
        /// </summary>
        private int PNUMcount = -1;
        public event SessionEvent SendSession = null;
        public event SessionEvent FinishSession = null;
        public List<BaseSessionState> SessionStateList { get; private set; }
        public List<ISession> SessionList { get; private set; }
        public SessionData SessionData { get; private set; }
        public Command Command { set; get; }
        /// <summary>
        /// Only SessionData is made here; the timer, queues and state lists are built by Start and
        /// Interaction.
        /// </summary>
        public Session()
        {
            this.SessionData = new SessionData();
        }

        /// <summary>
        /// With no Command, Start returns before the timer exists; with no matching state, nothing
        /// is queued and no pass runs.
        /// </summary>
        public void Start()
        {
            if (this.Command == null)
            {
                return;
            }
            // Infinite due time and period keep the timer from firing until the first pass arms
            // it.
            this._Calculagraph = new Timer(this.DoSessionAction, null, Timeout.Infinite, Timeout.Infinite);
            this._ChannelAction = new ConcurrentDictionary<string, Queue<BaseAction>>();
            BaseSessionState sessionState = SessionStateBox.GetSessionStateByName(this.Command.SessionState);
            if (sessionState == null)
            {
                return;
            }
            if (this.SessionStateList == null)
            {
                this.SessionStateList = new List<BaseSessionState>();
            }
            this.SessionStateList.Add(sessionState);
            // The state is bound to this session before ApplyAction so the actions it builds can
            // come from it.
            sessionState.Session = this;
            List<BaseAction> actionList = sessionState.ApplyAction();
            this.DistributionActionTosessionTraget(actionList);
            // A multi-packet exchange counts this first packet as 1 and starts its packet timeout
            // clock now.
            if (this.FlagD)
            {
                if (this.PNUM > 0)
                {
                    this.PNUMLastTime = DateTime.Now;
                    this.PNUMcount = 1;
                }
            }
            // A null session runs only the first pass over the queues just filled.
            this.Interaction(null);
        }

        /// <summary>
        /// For a session that is not a Notice, it is kept in SessionList, its own state builds
        /// actions that go into this session's queues, and a queue pass then runs at once.
        /// </summary>
        public void Interaction(ISession session)
        {
            // A Notice answers the action at the head of the queue for the session's own
            // SessionSource. It sets the result that DoSessionActionQueue acts on at the next
            // pass. A source without a queue has nothing to answer.
            if (session != null && session.CN == "Notice")
            {
                Queue<BaseAction> saQueue;
                this._ChannelAction.TryGetValue(session.SessionSource, out saQueue);
                BaseAction action = null;
                if (saQueue != null && saQueue.Count > 0)
                {
                    action = saQueue.Peek();
                }
                if (action == null)
                {
                    return;
                }
                // Reply "1" with WaitforOvertime leaves the action waiting; any other reply with
                // resending allowed and ResendTimes within ResendCount marks it for resend;
                // everything else finishes it. Example: ResendCount 3, ResendTimes 2, QnRtn "0",
                // OvertimeResend true gives Failure.
                if ((session.QnRtn == "1") && action.WaitforOvertime)
                {
                    action.DoActionResult = DoActionState.DoAction_SuccessAndWait;
                }
                else if ((session.QnRtn != "1") && action.OvertimeResend && action.ResendTimes <= _ServerConfig.ResendCount)
                {
                    action.DoActionResult = DoActionState.DoAction_Failure;
                }
                else
                {
                    action.DoActionResult = DoActionState.DoAction_Finish;
                }
                // The Notice session is used up here and is not kept in SessionList.
                session.Dispose();
            }
            else
            {
                if (session != null)
                {
                    if (this.SessionList == null)
                    {
                        this.SessionList = new List<ISession>();
                    }
                    this.SessionList.Add(session);
                    // The incoming session's own state builds the actions, but they land in this
                    // session's channel queues.
                    BaseSessionState sessionState = SessionStateBox.GetSessionStateByName(session.Command.SessionState);
                    if (sessionState == null)
                    {
                        return;
                    }
                    if (this.SessionStateList == null)
                    {
                        this.SessionStateList = new List<BaseSessionState>();
                    }
                    this.SessionStateList.Add(sessionState);
                    sessionState.Session = session;
                    List<BaseAction> actionList = sessionState.ApplyAction();
                    this.DistributionActionTosessionTraget(actionList);
                    if (this.FlagD)
                    {
                        // Values are merged only when both this session and the incoming one are
                        // multi-packet. Keys and items already present keep their first value.
                        // Example: this has a→{x:1}, incoming has a→{x:2,y:3} and b→{z:4}; the
                        // result is a→{x:1,y:3} and b→{z:4}.
                        if (this.PNUM > 0 && session.FlagD && session.PNUM > 0)
                        {
                            foreach (string key in session.SessionData.PolValues.Keys)
                            {
                                // An empty outer key is skipped for PolValues; ParValues has no
                                // such check.
                                if (key != string.Empty)
                                {
                                    if (this.SessionData.PolValues.ContainsKey(key))
                                    {
                                        foreach (string item in session.SessionData.PolValues[key].Keys)
                                        {
                                            if (this.SessionData.PolValues[key].ContainsKey(item))
                                            {
                                                continue;
                                            }
                                            this.SessionData.PolValues[key].Add(item, session.SessionData.PolValues[key][item]);
                                            continue;
                                        }
                                        continue;
                                    }
                                    this.SessionData.PolValues.Add(key, session.SessionData.PolValues[key]);
                                }
                            }
                            foreach (string key in session.SessionData.ParValues.Keys)
                            {
                                if (this.SessionData.ParValues.ContainsKey(key))
                                {
                                    foreach (string item in session.SessionData.ParValues[key].Keys)
                                    {
                                        if (this.SessionData.ParValues[key].ContainsKey(item))
                                        {
                                            continue;
                                        }
                                        this.SessionData.ParValues[key].Add(item, session.SessionData.ParValues[key][item]);
                                        continue;
                                    }
                                    continue;
                                }
                                else
                                {
                                    this.SessionData.ParValues.Add(key, session.SessionData.ParValues[key]);
                                }
                            }
                            // Each merged packet restarts the packet timeout and counts toward
                            // PNUM.
                            this.PNUMLastTime = DateTime.Now;
                            this.PNUMcount++;
                        }
                    }
                }
                //每次交互都做先处理队列，再通知新会话
                this.DoSessionAction(null);
            }
        }
        //这个方法要制造出请求队列，这个很重要，如果只有相应，那么request发出后response怎么返回这个队列就是空队列了
        private void DistributionActionTosessionTraget(List<BaseAction> actionList)
        {
            if (actionList == null)
            {
                return;
            }
            // A list of more than two actions is dropped whole, with none of them queued.
            if (actionList.Count > 2)
            {
                return;
            }
            if (this._ChannelAction == null)
            {
                this._ChannelAction = new ConcurrentDictionary<string, Queue<BaseAction>>();
            }
            foreach (BaseAction action in actionList)
            {
                if (action.ActionType == "Communicate")
                {
                    if (action.ActionSession.SessionSource == "Client")
                    {
                        if (!this._ChannelAction.ContainsKey("Equip"))
                        {
                            Queue<BaseAction> acQueue = new Queue<BaseAction>();
                            // TryAdd keeps a queue another thread added meanwhile, with the actions
                            // already in it.
                            this._ChannelAction.TryAdd("Equip", acQueue);
                        }
                        Queue<BaseAction> saQueue = this._ChannelAction["Equip"];
                        // Enqueue, and the walk that peeks and dequeues, take a lock on the queue
                        // itself.
                        lock (saQueue)
                        {
                            saQueue.Enqueue(action);
                        }
                    }
                    if (action.ActionSession.SessionSource == "Equip")
                    {
                        if (!this._ChannelAction.ContainsKey("Client"))
                        {
                            Queue<BaseAction> acQueue = new Queue<BaseAction>();
                            this._ChannelAction.TryAdd("Client", acQueue);
                        }
                        Queue<BaseAction> saQueue = this._ChannelAction["Client"];
                        lock (saQueue)
                        {
                            saQueue.Enqueue(action);
                        }
                    }
                }
                if (action.ActionType == "Respond")
                {
                    if (!this._ChannelAction.ContainsKey(action.ActionSession.SessionSource))
                    {
                        Queue<BaseAction> acQueue = new Queue<BaseAction>();
                        this._ChannelAction.TryAdd(action.ActionSession.SessionSource, acQueue);
                    }
                    Queue<BaseAction> saQueue = this._ChannelAction[action.ActionSession.SessionSource];
                    lock (saQueue)
                    {
                        saQueue.Enqueue(action);//如果不是这样干的话，处理会话（Peek）的时候会取出的偏差不是我们想的那样
                    }
                }
            }
        }

        /// <summary>
        /// Called with null from Interaction and by the timer; the timer is stopped first so it
        /// does not tick again while this pass runs.
        /// </summary>
        private void DoSessionAction(object state)
        {
            this._Calculagraph.Change(Timeout.Infinite, Timeout.Infinite);
            int actionCount = 0;
            foreach (string key in this._ChannelAction.Keys)
            {
                Queue<BaseAction> saQueue = this._ChannelAction[key];
                // The timer and Interaction may walk at once; the queue's lock keeps the head from
                // being sent or dequeued twice.
                lock (saQueue)
                {
                    this.DoSessionActionQueue(saQueue, key);
                    // The counts are taken after processing, so only actions still waiting or
                    // unsent keep the session open.
                    actionCount += saQueue.Count;//行为队列集合所有队列进行统计
                }
            }
            // Finish when every queue is empty and one of three cases holds. Either the session is
            // not multi-packet (FlagD false or no PNUM), or the last packet arrived more than Overtime
            // seconds ago, or PNUMcount has reached PNUM. Otherwise the timer is re-armed.
            // Example: with PNUM 3 and two packets merged, it keeps waiting until the third packet
            // arrives or the timeout passes.
            if (actionCount == 0 && (!this.FlagD || this.PNUM <= 0) || (actionCount == 0 && (DateTime.Now - this.PNUMLastTime).TotalSeconds > _ServerConfig.Overtime && this.FlagD && this.PNUM > 0) || (actionCount == 0 && this.PNUMcount >= this.PNUM && this.FlagD && this.PNUM > 0))//三个方向去考虑这个会话，1.会话中所有队列已经处理完
            {
                this.TriggerFinishSession(this, null);
            }
            else
            {
                // Due time and period are both Overtime seconds; Overtime 30 gives 30000 ms, and
                // the next tick stops the timer again before its pass.
                this._Calculagraph.Change((long)_ServerConfig.Overtime * 1000, (long)_ServerConfig.Overtime * 1000);//只设置一次间隔，无限循环执行
            }
        }

        /// <summary>
        /// Handles only the head of the queue, recursing only when the head is finished so that the
        /// next one gets its turn.
        /// </summary>
        private void DoSessionActionQueue(Queue<BaseAction> saQueue, string target)
        {
            if (saQueue == null || saQueue.Count == 0)
            {
                return;
            }
            BaseAction action = saQueue.Peek();
            // DoAction_Finish is final: dispose and drop the head, then recurse so the next action
            // in the queue is handled on the same pass.
            if (action.DoActionResult == DoActionState.DoAction_Finish)
            {
                action.Dispose();
                lock (saQueue)
                {
                    try
                    {
                        // Dequeue throws on an empty queue, and the empty catch ignores that.
                        saQueue.Dequeue();
                    }
                    catch (Exception)
                    {
                    }
                }
                this.DoSessionActionQueue(saQueue, target);
            }
            else
            {
                // DoAction_SuccessAndWait means the action is waiting for a reply. It is dropped only
                // after Overtime seconds have passed; before that, the queue is left untouched.
                if (action.DoActionResult == DoActionState.DoAction_SuccessAndWait)
                {
                    // doActionTime is stamped when the action is sent.
                    if ((DateTime.Now - action.doActionTime).TotalSeconds > _ServerConfig.Overtime)
                    {
                        lock (saQueue)
                        {
                            try
                            {
                                // After this drop the local action still reads SuccessAndWait, so
                                // neither branch below runs and the new head waits for the next
                                // pass.
                                saQueue.Dequeue();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                // DoAction_UnExecuted or DoAction_Failure means the action must be sent, or sent
                // again. The send time and resend count are stamped before raising SendSession. A
                // sent action that got no Notice back is resent by the same rule as a failed one,
                // then dropped.
                if (action.DoActionResult == DoActionState.DoAction_UnExecuted || action.DoActionResult == DoActionState.DoAction_Failure)
                {
                    // ResendTimes above zero means the action was sent before; it is finished when
                    // resending is off or ResendTimes exceeds ResendCount. Example with
                    // ResendCount 3: sends happen at ResendTimes 0, 1, 2 and 3, and at 4 the
                    // action is finished, four sends in all.
                    if (action.ResendTimes > 0 && !(action.OvertimeResend && action.ResendTimes <= _ServerConfig.ResendCount))
                    {
                        // Marking it finished and recursing drops it and goes on to the next head
                        // on this same pass.
                        action.DoActionResult = DoActionState.DoAction_Finish;
                        this.DoSessionActionQueue(saQueue, target);
                        return;
                    }
                    action.doActionTime = DateTime.Now;
                    action.ResendTimes++;
                    // The target passed to subscribers is the key of the queue the action sat in.
                    this.TriggerSendSession(action.ActionSession, target);
                }
            }
        }

        private void TriggerSendSession(ISession session, string target)
        {
            if (this.SendSession != null)
            {
                // BeginInvoke starts the handlers on the thread pool and returns without waiting
                // for them.
                this.SendSession.BeginInvoke(session, target, null, null);
            }
        }

        private void TriggerFinishSession(ISession session, string target)
        {
            if (this.FinishSession != null)
            {
                // Finishing passes this session itself with no target.
                this.FinishSession.BeginInvoke(session, target, null, null);
            }
        }

        /// <summary>
        /// Drops the state and session lists, removes every event handler and stops and disposes
        /// the timer.
        /// </summary>
        public void Dispose()
        {
            if (this.SessionStateList != null)
            {
                this.SessionStateList.Clear();
                this.SessionStateList = null;
            }
            if (this.SessionList != null)
            {
                this.SessionList = null;
            }
            if (this.SendSession != null)
            {
                // The invocation list is copied first, because each removal replaces the event's
                // delegate.
                Delegate[] delegateArray = this.SendSession.GetInvocationList();
                for (int i = 0; i < delegateArray.Length; i++)
                {
                    SessionEvent sessionEvent = (SessionEvent)delegateArray[i];
                    this.SendSession -= sessionEvent;
                }
            }
            if (this.FinishSession != null)
            {
                Delegate[] delegateArray = this.FinishSession.GetInvocationList();
                for (int i = 0; i < delegateArray.Length; i++)
                {
                    SessionEvent sessionEvent = (SessionEvent)delegateArray[i];
                    this.FinishSession -= sessionEvent;
                }
            }
            if (this._Calculagraph != null)
            {
                try
                {
                    // The timer is stopped before disposal so no further pass starts from it.
                    this._Calculagraph.Change(Timeout.Infinite, Timeout.Infinite);
                    this._Calculagraph.Dispose();
                    this._Calculagraph = null;
                }
                catch
                {
                }
            }
        }
    }//end Session
}
