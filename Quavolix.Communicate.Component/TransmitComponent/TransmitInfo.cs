/*
 * Holds one forward rule: the device number, the target IP and port, and a validity window.
 * ToString produces the comma-separated line that TransmitList saves and later splits back by
 * position, in the same field order.
 */
using System;

namespace Quavolix.Communicate.Component.TransmitComponent
{
    /// <summary>
    /// 转发链路信息
    /// </summary>
    public class TransmitInfo
    {
        /// <summary>
        /// 外设编号
        /// </summary>
        public String EquipMN = String.Empty;

        /// <summary>
        /// 转发IP
        /// </summary>
        public String IP = String.Empty;

        /// <summary>
        /// 转发端口
        /// </summary>
        public Int32 Port = 0;

        /// <summary>
        /// 转发开始时间
        /// </summary>
        public DateTime StartTime = DateTime.Now;

        /// <summary>
        /// 转发终止时间
        /// </summary>
        public DateTime EndTime = DateTime.Now;

        /// <summary>
        /// Copies every field except StartTime, so the rule keeps its original start.
        /// </summary>
        public void Update(TransmitInfo transmitInfo)
        {
            this.EquipMN = transmitInfo.EquipMN;
            this.IP = transmitInfo.IP;
            this.Port = transmitInfo.Port;
            this.EndTime = transmitInfo.EndTime;
        }

        /// <summary>
        /// 以字符串形式获取转发链路信息
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            // The field order EquipMN, IP, Port, StartTime, EndTime must match the indexes in
            // TransmitList.ReadTransmitList. The dates use default formatting and are read back
            // with DateTime.Parse.
            return String.Format("{0},{1},{2},{3},{4}", EquipMN, IP, Port, StartTime, EndTime);
        }
    }
}
