/*
 * Describes one forwarding destination from Transmit.xml: an enable flag, an IP and a port as
 * text, and an IPEndPoint built from them when first read. A successful build is cached for the
 * object's lifetime. A failed build returns null and is retried on the next read, because the
 * cache field stays null.
 */
using System;
using System.Net;

namespace Quavolix.Communicate.Config.Entity
{
   /// <summary>
    /// 转发地址信息
    /// </summary>
    public class TransmitAddress
    {
        /// <summary>
        /// Cache for the getter below. It holds the endpoint from the first successful parse and is
        /// not cleared when TransmitAimIP or TransmitAimPort changes later.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private IPEndPoint _TransmitIPEndPoint;

        private bool _UseEnable;

        private string _TransmitAimIP;

        /// <summary>
        /// Kept as text so the getter can parse it; int.Parse there rejects non-numeric values.
        /// </summary>
        private string _TransmitAimPort;



        /// <summary>
        /// 是否转发数据
        /// </summary>       
        [System.Xml.Serialization.XmlAttribute]
        public bool UseEnable
        {
            get { return _UseEnable; }
            set { _UseEnable = value; }
        }

        /// <summary>
        /// 需要转发的IP地址
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string TransmitAimIP
        {
            get { return _TransmitAimIP; }
            set { _TransmitAimIP = value; }
        }

        /// <summary>
        /// 需要转发的端口
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string TransmitAimPort
        {
            get { return _TransmitAimPort; }
            set { _TransmitAimPort = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public IPEndPoint TransmitIPEndPoint
        {
            get
            {
                if (_TransmitIPEndPoint == null)
                {
                    try
                    {
                        _TransmitIPEndPoint = new IPEndPoint(IPAddress.Parse(TransmitAimIP), int.Parse(TransmitAimPort));
                    }
                    catch(Exception)
                    {
                        return null;                                  
                    }
                }
                return _TransmitIPEndPoint;
               
            }
        }
    }
}
