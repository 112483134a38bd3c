namespace Quavolix.Communicate.Core.Package
{
    /// <summary>
    /// 解包后得到的数据包
    /// </summary>
    public class PackageEntity
    { 
        /// <summary>
        /// 数据内容
        /// </summary>
        private string datagram;

        /// <summary>
        /// 原始数据包
        /// </summary>
        private string packet;

        /// <summary>
        /// 数据时间
        /// </summary>
        private string qn;

        /// <summary>
        /// 设备标识
        /// </summary>
        private string mn;

        /// <summary>
        /// 数据内容
        /// </summary>
        public string Datagram
        {
            // Holds fields of one unpacked packet; all values stay as strings and nothing is
            // validated or parsed here.
            get { return datagram; }
            set { datagram = value; }
        }

        /// <summary>
        /// 原始数据包
        /// </summary>
        public string Packet
        {
            get { return packet; }
            set { packet = value; }
        }

        /// <summary>
        /// 数据时间
        /// </summary>
        public string QN
        {
            // QN is kept as raw text and is not converted to a date.
            get { return qn; }
            set { qn = value; }
        }

        /// <summary>
        /// 设备标识
        /// </summary>
        public string MN
        {
            // MN is the device identity that sessions and forwarding queues are keyed by.
            get { return mn; }
            set { mn = value; }
        }
         
    }
}
