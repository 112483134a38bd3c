/*
 * Routes each incoming session packet by its SessionKey: the first packet with a key is registered
 * in a dictionary and started, and later packets with that key are handed to the stored session
 * through Interaction. Each registered session reports back through its SendSession and
 * FinishSession events. The manager relays SendSession to its own subscribers, and on
 * FinishSession it removes and disposes the session. Parsed data reaches RecieveData subscribers
 * asynchronously, either when the packet arrives or, when FlagD is set and PNUM is positive, only
 * when the session finishes. The dictionary is static, so all manager instances share the same
 * sessions.
 */
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Core.Event;
using Quavolix.Communicate.Core.Interface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Quavolix.Communicate.Component.Session
{
    public class SessionManager : ISessionManager
    {
        /// <summary>
        /// Keyed by SessionKey. The dictionary itself is also the lock that makes lookup and
        /// registration in OnRecieveSession one step.
        /// </summary>
        private static ConcurrentDictionary<String, ISession> _SessionDict = new ConcurrentDictionary<string, ISession>();

        public event SessionEvent RecieveSession;
        public event SessionEvent SendSession;

        public event DataEvent RecieveData;

        #region Redis监听树核心方法
        /// <summary>
        /// 接收到消息
        /// </summary>
        /// <param name="session"></param>
        /// <param name="target"></param>
        public void OnRecieveSession(ISession session, string target)
        {
            // Packets without a QN or a SessionKey skip session tracking completely, but they can
            // still raise RecieveData in the check at the end of this method.
            if (!String.IsNullOrEmpty(session.QN) && !String.IsNullOrEmpty(session.SessionKey))
            {

                // A Data command with FlagA false neither creates nor advances a session. It only
                // goes on to the data check below.
                if (session.Command != null && session.Command.CommandType == "Data" && session.FlagA == false)
                {
                    //补发或者故障帧终结会话
                }
                else
                {

                    // Two packets of one new session key must not both start a session.
                    lock (_SessionDict)
                    {
                        ISession _Session = FindSession(session.SessionKey);
                        try
                        {
                            if (_Session == null)
                            {

                                #region 无会话数据

                                // The incoming packet object itself becomes the stored session for
                                // its key.
                                _Session = session;

                                // Registering first subscribes OnSendSession and OnFinishSession
                                // before Start runs, so any event that Start raises is already
                                // handled.
                                RegistSession(_Session);

                                _Session.Start();

                                #endregion
                            }
                            else
                            {

                                #region 存在会话

                                // The new packet is passed to the stored session. The packet
                                // itself is not stored.
                                _Session.Interaction(session);
                                #endregion
                            }
                        }
                        catch (Exception ex)
                        {

                            // The error is logged and swallowed. Leaving the lock block releases
                            // the lock.
                            ExceptionLogger.Write("会话管理错误：" + ex.ToString());
                        }
                    }
                }
            }

            // Example: FlagD false gives data now, and so does PNUM 0. FlagD true with PNUM 3
            // gives nothing here, and OnFinishSession raises it instead. A command with an empty
            // DataFormatList raises nothing here.
            if (session.Command != null && session.Command.DataFormatList.Count > 0 && (session.FlagD == false || session.PNUM <= 0))
            {
                //数据72无需转发
                TriggerRecieveData(session);
            }
        }

        /// <summary>
        /// 会话触发推送信息
        /// </summary>
        /// <param name="session"></param>
        /// <param name="target"></param>
        public void OnSendSession(ISession session, string target)
        {
            // Runs synchronously on the session's calling thread, and target is passed through
            // unchanged.
            TriggerSendSession(session, target);
        }

        /// <summary>
        /// 完成会话
        /// </summary>
        /// <param name="session"></param>
        /// <param name="target"></param>
        public void OnFinishSession(ISession session, string target)
        {
            // This is the exact case that the receive-time check excludes, so each session's data
            // is raised at only one of the two points.
            if (session.FlagD && session.PNUM > 0)
            {
                TriggerRecieveData(session);
            }


            // Runs even if the session was never registered, and it disposes the session in either
            // case.
            UnRegistSession(session);
        }
        #endregion

        #region Core Module
        /// <summary>
        /// Called only under the dictionary lock. Handlers are attached only when the key is new,
        /// so a session is never subscribed twice.
        /// </summary>
        private void RegistSession(ISession session)
        {

            if (!_SessionDict.ContainsKey(session.SessionKey))
            {
                _SessionDict.TryAdd(session.SessionKey, session);
                session.SendSession += new SessionEvent(OnSendSession);
                session.FinishSession += new SessionEvent(OnFinishSession);
            }
        }

        /// <summary>
        /// Returns null when the key is absent.
        /// </summary>
        private ISession FindSession(String key)
        {
            ISession session;
            _SessionDict.TryGetValue(key, out session);
            return session;
        }

        /// <summary>
        /// The session is disposed whether or not TryRemove found the key.
        /// </summary>
        private void UnRegistSession(ISession session)
        {
            ISession removed;
            _SessionDict.TryRemove(session.SessionKey, out removed);
            session.Dispose();
        }
        #endregion

        #region Invoke
        private void TriggerSendSession(ISession session, string target)
        {
            if (SendSession != null)
            {
                SendSession(session, target);
            }
        }


        /// <summary>
        /// Each subscriber is started on its own with BeginInvoke and no callback, so the caller
        /// does not wait for it or see its result.
        /// </summary>
        private void TriggerRecieveSession(ISession session, string target)
        {
            if (RecieveSession != null)
            {
                foreach (SessionEvent _SessionEvent in RecieveSession.GetInvocationList())
                {
                    _SessionEvent.BeginInvoke(session, target, null, null);
                }

            }
        }

        private void TriggerRecieveData(ISession session)
        {
            if (RecieveData != null)
            {
                foreach (DataEvent _DataEvent in RecieveData.GetInvocationList())
                {
                    // Same pattern as TriggerRecieveSession. Subscribers run asynchronously, one
                    // invocation per handler.
                    _DataEvent.BeginInvoke(session, null, null);
                }
            }
        }
        #endregion
    }
}
