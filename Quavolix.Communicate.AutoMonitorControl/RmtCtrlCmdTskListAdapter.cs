/*
 * Reads pending command tasks from manage.cmd_task and writes back their status and result text,
 * opening and closing a SqlConnection on each call. GetRmtCtrlCmdTskList runs the pending query
 * and maps each row through GetEntityFrom. UpdateRmtCtrlCmdTsk writes one entity's time, status
 * and result by id. Each construction reads the connection string into a static field that all
 * instances share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using Quavolix.Communicate.AutoMonitorControl.Entities;
using Quavolix.Communicate.Component.Log;

namespace Quavolix.Communicate.AutoMonitorControl
{
    public class RmtCtrlCmdTskListAdapter
    {
        #region Constructors

        /// <summary>
        /// Static, so each new adapter overwrites it for all instances; if reading fails it keeps
        /// its earlier value, which is null before any successful read.
        /// </summary>
        private static string dbConStr;
        public RmtCtrlCmdTskListAdapter()
        {
            try
            {
                dbConStr = ConfigurationManager.ConnectionStrings["AMDDB"].ToString();
	        }catch(Exception){
                // The constructor does not throw; a missing AMDDB entry shows up later, when a
                // query opens the connection.
                ExceptionLogger.Write("Connection string AMDDB could not be read");
            }
        }
        #endregion Constructors

        #region Public Methods

        public int UpdateRmtCtrlCmdTsk(RmtCtrlCmdTskListEntity entity)
        {
            int result = 0;
            SqlConnection con = null;
            SqlCommand cmd = null;
            try
            {
                // Only updated_time, TaskStatus and task_rtn change; other columns and rows that
                // do not match id are untouched.
                string sql = @"Update [manage].[cmd_task] Set updated_time=@updatedTime , TaskStatus=@TaskStatus , task_rtn=@RcvInfoContent  Where [id] = @id";
                con = new SqlConnection(dbConStr);
                cmd = new SqlCommand(sql, con);
                // A new connection starts Closed, so this opens it on every call.
                if (con.State == ConnectionState.Closed)
                    con.Open();
                cmd.Parameters.Add("@id", SqlDbType.VarChar);
                cmd.Parameters.Add("@TaskStatus", SqlDbType.Int);
                cmd.Parameters.Add("@RcvInfoContent", SqlDbType.VarChar);
                cmd.Parameters.Add("@updatedTime", SqlDbType.DateTime);

                cmd.Parameters["@id"].Value = entity.Id;
                cmd.Parameters["@TaskStatus"].Value = entity.TaskStatus;
                cmd.Parameters["@RcvInfoContent"].Value = entity.Task_rtn;
                cmd.Parameters["@updatedTime"].Value = entity.Updated_time;

                // Number of rows matching id, or 0 when any step throws, because failures are
                // logged here and not rethrown.
                result = cmd.ExecuteNonQuery();
             
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write("任务状态更新失败：" + ex.Message);
            }
            finally
            {
                if (cmd != null) cmd.Dispose();
                // Disposes the command and then closes the connection, whether or not the update
                // succeeded.
                if (con != null) con.Close();
            }

            return result;
        }
        /// <summary>
        /// 获取需要下发的命令
        /// </summary>
        /// <returns></returns>
        public List<RmtCtrlCmdTskListEntity> GetRmtCtrlCmdTskList()
        {
        	SqlConnection con = null ;
        	SqlCommand cmd = null;
            IDataReader reader = null;
            // Unlike the update, this has no catch, so a failed connection or query reaches the
            // handler in DoSendAction and ends that poll.
            try
            {
                con = new SqlConnection(dbConStr);
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                // Up to 50 rows with TaskStatus 0 or null and non-empty ip and port, newest
                // updated_time first; when more than 50 are pending, the older ones wait for later
                // polls.
                string sql = @"select  top 50 [id],[mn],[cmd_number],[cmd_text],[TaskStatus],[task_rtn],[ip],[port],[updated_time]
                                from [manage].[cmd_task] where isnull([TaskStatus],0)=0 and LEN(ip)>0 and LEN(port)>0  order by [updated_time] desc";
                cmd = new SqlCommand(sql, con);
                reader = cmd.ExecuteReader();
                return GetEntityListFrom(reader);
            }
            finally
            {
                // The reader is disposed before the connection closes; by then all rows have been
                // copied into the list.
                if (reader != null) reader.Dispose();
                if (cmd != null) cmd.Dispose();
                if (con != null) con.Close();
               
            }
        }
        private List<RmtCtrlCmdTskListEntity> GetEntityListFrom(IDataReader reader)
        {
            List<RmtCtrlCmdTskListEntity> list = new List<RmtCtrlCmdTskListEntity>();
            // An empty result gives an empty list, not null.
            while (reader.Read())
            {
                RmtCtrlCmdTskListEntity entity = GetEntityFrom(reader);
                list.Add(entity);
            }
            return list;
        }
        /// <summary>
        /// 获取指定实体对象
        /// </summary>
        /// <returns></returns>
        private RmtCtrlCmdTskListEntity GetEntityFrom(IDataReader reader)
        {
            RmtCtrlCmdTskListEntity entity = new RmtCtrlCmdTskListEntity();
            // Each column is read only when it is not DBNull, so a null column leaves the entity's
            // default, such as an empty Ip or a Port of 0.
            if (!reader.IsDBNull(reader.GetOrdinal("id")))
                entity.Id = reader.GetString(reader.GetOrdinal("id"));
            if (!reader.IsDBNull(reader.GetOrdinal("mn")))
                entity.Mn = reader.GetString(reader.GetOrdinal("mn"));
            // GetInt32 needs int columns for cmd_number and port; the value is widened into the
            // long Cmd_number.
            if (!reader.IsDBNull(reader.GetOrdinal("cmd_number")))
                entity.Cmd_number = reader.GetInt32(reader.GetOrdinal("cmd_number"));
            if (!reader.IsDBNull(reader.GetOrdinal("ip")))
                entity.Ip = reader.GetString(reader.GetOrdinal("ip"));
            if (!reader.IsDBNull(reader.GetOrdinal("port")))
                entity.Port = reader.GetInt32(reader.GetOrdinal("port"));
            
            if (!reader.IsDBNull(reader.GetOrdinal("cmd_text")))
                entity.Cmd_text = reader.GetString(reader.GetOrdinal("cmd_text"));
            // TaskStatus is selected but not read, so every loaded entity has TaskStatus 0.
            if (!reader.IsDBNull(reader.GetOrdinal("task_rtn")))
                entity.Task_rtn = reader.GetString(reader.GetOrdinal("task_rtn"));  
            if (!reader.IsDBNull(reader.GetOrdinal("updated_time")))
                entity.Updated_time = reader.GetDateTime(reader.GetOrdinal("updated_time"));
            return entity;
        }
        #endregion Public Methods
    }
}
