/*
 * Holds one session's POL and PAR values, each a nested DataValue of string lists. The constructor
 * creates both containers empty, and callers fill them through the getters. Only the constructor
 * and Dispose replace them, because the setters are private. Dispose clears each container and
 * then drops it.
 */
using System;
using System.Collections.Generic;

using Quavolix.Communicate.Common.Collections;
using Quavolix.Communicate.Core;

namespace Quavolix.Communicate.Core.Data
{
    /// <summary>
    /// 协议会话数据包
    /// </summary>
    public class SessionData : IDisposable
    {
        /// <summary>
        /// POL值
        /// List对应数据站时间的每一天
        /// List内.DataValue对应多个因子
        /// </summary>
        private DataValue<DataValue<List<string>>> polValues;

        /// <summary>
        /// PAR值
        /// List对应数据站时间的每一天
        /// List内.DataValue对应每一个因子
        /// </summary>
        private DataValue<DataValue<List<string>>> parValues;

        /// <summary>
        /// POL值
        /// List内.DataValue对应每一个因子考核点数据
        /// 考核点列表见Session.Command
        /// </summary>
        public DataValue<DataValue<List<string>>> PolValues
        {
            // Returns the live container rather than a copy, so callers add factor data in place.
            get { return polValues; }
            private set { polValues = value; }
        }

        /// <summary>
        /// PAR值
        /// List内.DataValue对应每一个因子考核点数据
        /// 考核点列表见Session.Command
        /// </summary>
        public DataValue<DataValue<List<string>>> ParValues
        {
            get { return parValues; }
            private set { parValues = value; }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public SessionData()
        {
            // Both containers are created here, so the getters return non-null values from
            // construction until Dispose.
            this.PolValues = new DataValue<DataValue<List<string>>>();
            this.ParValues = new DataValue<DataValue<List<string>>>();
        }
        
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Each container is cleared before its reference is dropped, so both properties are
            // null once Dispose returns.
            this.PolValues.Clear();
            this.PolValues = null;

            this.ParValues.Clear();
            this.ParValues = null;
        }
    }
}
