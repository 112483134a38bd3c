/*
 * Polls the task table for pending remote control commands, sends each one through the link
 * manager and writes the outcome back. DoSendAction takes a batch, parses each command text into a
 * session and records it in RmtDic under MN plus QN. It then hands the session to
 * AutoMonitorControlLinkManger and marks the row 4. SendQueue later calls DealPackage, on a reply
 * or on a timeout; DealPackage finds the task by the same key and stores the translated result
 * with status 1. RmtDic is the state shared between the polling thread and the receive threads.
 */
#region using
using System;
using System.Collections.Generic;
using Quavolix.Communicate.AutoMonitorControl.Entities;
using Quavolix.Communicate.AutoMonitorControl.LinkManger;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.AutoMonitorControl.Access;
#endregion

namespace Quavolix.Communicate.AutoMonitorControl
{
    public class AutoMonitorControlBizlogic
    {
        #region FildAndProperty

        /// <summary>
        /// Keyed by MN followed by QN: MN "A1" and QN "123" give "A1123". Entries are added here
        /// and not removed in this class, so a key seen once is skipped by later polls.
        /// </summary>
        public static Dictionary<string,RmtCtrlCmdTskListEntity> RmtDic = new Dictionary<string, RmtCtrlCmdTskListEntity>();	
        /// <summary>
        /// 远程控制命令任务表查询和更新数据库操作的类对象
        /// </summary>
        private static RmtCtrlCmdTskListAdapter _RctAdapter;
        /// <summary>
        /// 远程控制的链路管理类对象
        /// </summary>
        private static AutoMonitorControlLinkManger _AmLM;

        #endregion

        #region Methods
        /// <summary>
        /// 程序中唯一出口
        /// </summary>
        public static void DoSendAction()
        {
            try
            {
                #region INIT
                // Both objects are created on the first poll and kept, so queues still waiting for
                // replies keep their link manager.
                _RctAdapter = _RctAdapter ?? new RmtCtrlCmdTskListAdapter();
                _AmLM = _AmLM ?? new AutoMonitorControlLinkManger();
                #endregion 
                #region Send

                // Returns up to 50 rows still at status 0 or null; a row set to 4 below is not
                // returned again.
                List<RmtCtrlCmdTskListEntity> entityList = _RctAdapter.GetRmtCtrlCmdTskList();
                if (entityList != null)
                {
                    foreach (RmtCtrlCmdTskListEntity entity in entityList)
                    {
                        ISession session = ProtocolTool.ParsSessionFromPacket(entity.Cmd_text);
                        entity.Cmd_QN = session.QN;
                        string key = entity.Mn + entity.Cmd_QN;
                        // Replies read the dictionary on receive threads, so it is only used under
                        // its lock.
                        lock (RmtDic)
                        {
                            if (RmtDic.ContainsKey(key))
                            {
                                // An MN and QN pair that was already dispatched is left alone: it
                                // is not sent again and its row is not updated.
                                continue;
                            }
                            RmtDic.Add(key,entity);
                        }
                        CreatAndSendPackage(entity, session);
                        entity.Updated_time = DateTime.Now;
                        // Status 4 takes the row out of the pending query until DealPackage sets
                        // it to 1 after a reply or a timeout.
                        entity.TaskStatus = 4;
                        _RctAdapter.UpdateRmtCtrlCmdTsk(entity);
                    }

                }

                #endregion
            }
            catch (Exception ex)
            {
                // An exception stops the remaining tasks of this batch; Program calls again after
                // its pause.
                ExceptionLogger.Write(ex.Message + "  " + ex.StackTrace);
            }
        }
        /// <summary>
        /// 创建数据包并发送
        /// </summary>
        /// <param name="rmtCtrlCmdTskListEntity">记录的数据包内容和MN和Ip和port</param>
        /// <param name="session">会话包</param>
        private static void CreatAndSendPackage(RmtCtrlCmdTskListEntity rmtCtrlCmdTskListEntity, ISession session)
        {
            _AmLM.SendPackage(session, rmtCtrlCmdTskListEntity);
        }
        /// <summary>
        ///  处理下发指令下返回的包，并更改数据库任务状态
        /// </summary>
        /// <param name="session"> 包含下发指令返回的信息,用于检索任务列表</param>
        public static void DealPackage(ISession session)
        {
            RmtCtrlCmdTskListEntity rcEntity;
            lock (RmtDic)
            {
                // A reply whose MN and QN were not dispatched by DoSendAction in this process is
                // ignored.
                if (!RmtDic.TryGetValue(session.MN + session.QN, out rcEntity))
                {
                    return;
                }
            }
            string resultText;
            // A code missing from the config dictionaries leaves Task_rtn as it is. The request
            // text replaces Task_rtn and the execute text is appended after ';', so when both are
            // present the result is "request;execute".
            if (!string.IsNullOrEmpty(session.QnRtn)
                && ConfigAdapter.ResultConfig.RequestResultDic.TryGetValue(session.QnRtn, out resultText))
            {
                rcEntity.Task_rtn = resultText;
            }
            if (!string.IsNullOrEmpty(session.ExeRtn)
                && ConfigAdapter.ResultConfig.ExecuteResultDic.TryGetValue(session.ExeRtn, out resultText))
            {
                rcEntity.Task_rtn = rcEntity.Task_rtn + ";" + resultText;
            }
            
            rcEntity.Updated_time = DateTime.Now;
            rcEntity.TaskStatus = 1;
            // _RctAdapter is already set here, because a reply can only come from a queue that
            // DoSendAction created after setting it.
            _RctAdapter.UpdateRmtCtrlCmdTsk(rcEntity);
        }
        #endregion
    }
}
