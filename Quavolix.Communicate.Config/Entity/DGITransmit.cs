/*
 * Holds one routing entry: a device MN, a destination IP and port kept as text, and a begin and
 * end time. All of them map to XML attributes. The class does not parse the address, convert the
 * port or check that the begin time comes before the end time.
 */
using System;
using System.Xml;
using Quavolix.Communicate.Common.Serialize;

namespace Quavolix.Communicate.Config.Entity
{
    /// <summary>
    /// 发送给DGI的路由数据
    /// </summary>
    public class DGITransmit
    {
        private string _MN;
        private string _TransmitAimIP;
        /// <summary>
        /// Stored as text; unlike TransmitAddress, no endpoint is built from it here.
        /// </summary>
        private string _TransmitAimPort;
        /// <summary>
        /// As XML attributes, the DateTime values use XmlSerializer's xs:dateTime format; an entry
        /// without the attribute keeps DateTime.MinValue.
        /// </summary>
        private DateTime _TransmitBeginTime;
        private DateTime _TransmitEndTime;

        [System.Xml.Serialization.XmlAttribute]
        public string MN
        {
            get { return _MN; }
            set { _MN = value; }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string TransmitAimIP
        {
            get {return _TransmitAimIP; }
            set { _TransmitAimIP = value; }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string TransmitAimPort
        {
            get { return _TransmitAimPort; }
            set { _TransmitAimPort = value; }
        }

        [System.Xml.Serialization.XmlAttribute]
        public DateTime TransmitBeginTime
        {
            get { return _TransmitBeginTime; }
            set { _TransmitBeginTime = value; }
        }

        [System.Xml.Serialization.XmlAttribute]
        public DateTime TransmitEndTime
        {
            get { return _TransmitEndTime; }
            set { _TransmitEndTime = value; }
        }
    }
}
