/*
 * Holds forwarding settings: a list of TransmitAddress entries, a buffer count and a cache path.
 * AllTransmitIPAndPointList turns the entries into endpoints on first read and keeps that result,
 * and XmlIgnore keeps it out of XML serialization.
 */
using System.Collections.Generic;
using Quavolix.Communicate.Config.Entity;
using System.Xml.Serialization;
using System.Net;

namespace Quavolix.Communicate.Config
{
    /// <summary>
    /// 转发配置信息
    /// </summary>
    public class TransmitConfig
    {
        [XmlIgnore]
        private List<IPEndPoint> _AllTransmitIPAndPointList = null;

        /// <summary>
        /// 转发配置列表
        /// </summary>
        private List<TransmitAddress> _TransmitAddresesList;
        public List<TransmitAddress> TransmitAddresesList
        {
            get { return _TransmitAddresesList; }
            set { _TransmitAddresesList = value; }
        }

        [XmlIgnore]
        public List<IPEndPoint> AllTransmitIPAndPointList
        {
            get
            {
                // The list is built only on the first read, so later changes to
                // TransmitAddresesList or to an entry's UseEnable do not show here.
                if (_AllTransmitIPAndPointList == null)
                {
                    _AllTransmitIPAndPointList = new List<IPEndPoint>();
                    // Throws if TransmitAddresesList is null; for three entries with the second
                    // disabled, the result holds the first and third endpoints in that order.
                    foreach (TransmitAddress ta in TransmitAddresesList)
                    {
                        if (ta.UseEnable)
                        {
                            _AllTransmitIPAndPointList.Add(ta.TransmitIPEndPoint);
                        }
                    }
                }
                return _AllTransmitIPAndPointList;
            }
            // Assigned values are discarded, so the list can only come from TransmitAddresesList.
            set
            {
            }
        }

        /// <summary>
        /// 转发程序缓冲区数量
        /// </summary>
        public int CacheCount;

        /// <summary>
        /// 缓存数据路径
        /// </summary>
        public string CachePath;
    }
}
