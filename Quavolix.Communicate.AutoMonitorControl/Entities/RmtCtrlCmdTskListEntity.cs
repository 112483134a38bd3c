/*
 * Holds one row of the cmd_task table plus the QN parsed from its command text.
 * RmtCtrlCmdTskListAdapter fills it from a query, and AutoMonitorControlBizlogic sets Cmd_QN and
 * the status. The same instance is kept in RmtDic, so a later reply updates and saves that object.
 */
using System;

namespace Quavolix.Communicate.AutoMonitorControl.Entities
{
    /// <summary>
    /// 远程控制命令实体对象
    /// </summary>
    public class RmtCtrlCmdTskListEntity
    {
        #region FildAndProperty
        private string _id;
        private string _mn;
        private long _cmd_number;
        /// <summary>
        /// Values set in the shown code are 0 or null while pending, 4 after dispatch and 1 after a
        /// reply or a timeout. The adapter does not read this column, so a loaded entity starts at
        /// 0.
        /// </summary>
        private int _TaskStatus;
        private string _cmd_text;
        private DateTime _updated_time;
        /// <summary>
        /// Written back by DealPackage, which may append to a value loaded from the database.
        /// </summary>
        private string _task_rtn;
        /// <summary>
        /// Empty and 0 are only defaults; the query returns only rows whose ip and port are
        /// non-empty.
        /// </summary>
        private string _Ip = String.Empty;
        private int _Port = 0;
        /// <summary>
        /// The adapter neither reads nor writes BuildTime or EndTime.
        /// </summary>
        private DateTime _BuildTime;
        private DateTime _EndTime;

        /// <summary>
        /// 任务id
        /// </summary>		
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// 发送端唯一标识
        /// </summary>		
        public string Mn
        {
            get { return _mn; }
            set { _mn = value; }
        }
        /// <summary>
        /// 远程控制命令号
        /// </summary>		
        public long Cmd_number
        {
            get { return _cmd_number; }
            set { _cmd_number = value; }
        }
        /// <summary>
        /// 任务状态（1-完成，0-未完成）
        /// </summary>		
        public int TaskStatus
        {
            get { return _TaskStatus; }
            set { _TaskStatus = value; }
        }
        /// <summary>
        /// 控制指令
        /// </summary>		
        public string Cmd_text
        {
            get { return _cmd_text; }
            set { _cmd_text = value; }
        }

        /// <summary>
        /// Not a column; filled from the parsed Cmd_text before the task is keyed in RmtDic.
        /// </summary>
        private string _Cmd_QN;

        public string Cmd_QN
        {
          get { return _Cmd_QN; }
          set { _Cmd_QN = value; }
        }

        /// <summary>
        /// 返回信息
        /// </summary>		
        public string Task_rtn
        {
            get { return _task_rtn; }
            set { _task_rtn = value; }
        }

        /// <summary>
        /// 目的IP
        /// </summary>
        public string Ip
        {
            get { return _Ip; }
            set { _Ip = value; }
        }

        /// <summary>
        /// 目的端口
        /// </summary>
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }
        /// <summary>
        /// 编辑时间
        /// </summary>		
        public DateTime Updated_time
        {
            get { return _updated_time; }
            set { _updated_time = value; }
        }
        /// <summary>
        /// 建立时间
        /// </summary>
        public DateTime BuildTime
        {
            get { return _BuildTime; }
            set { _BuildTime = value; }
        }
        /// <summary>
        /// 完成（取消）时间
        /// </summary>
        public DateTime EndTime
        {
            get { return _EndTime; }
            set { _EndTime = value; }
        }
        #endregion FildAndProperty
    }
}
