/*
 * Forms the root of server.xml. It holds three Server blocks, a CRC switch, a timeout, a resend
 * count, logging and cache settings, and a device log switch. Members without XmlAttribute map to
 * child elements. A missing element leaves its property null for objects or at its default for
 * values. ConfigManager loads this once and hands out the same instance through GetServerConfig.
 */
using Quavolix.Communicate.Config.Entity;

namespace Quavolix.Communicate.Config
{
    public class ServerConfig
    {
        /// <summary>
        /// Null when the element is missing, as are ClientServer and TransmitServer; this class
        /// does not supply a fallback.
        /// </summary>
        private Server _EquipServer;
        public Server EquipServer
        {
            get { return _EquipServer; }
            set { _EquipServer = value; }
        }

        private Server _ClientServer;
        public Server ClientServer
        {
            get { return _ClientServer; }
            set { _ClientServer = value; }
        }

        private Server _TransmitServer;
        public Server TransmitServer
        {
            get { return _TransmitServer; }
            set { _TransmitServer = value; }
        }

        /// <summary>
        /// Copied into Datagram.CheckCRC once, during ConfigManager's static initialization;
        /// changing this property afterwards does not change Datagram.
        /// </summary>
        private bool _CheckCRC;
        /// <summary>
        /// 是否校验CRC
        /// </summary>
        public bool CheckCRC
        {
            get { return _CheckCRC; }
            set { _CheckCRC = value; }
        }

        /// <summary>
        /// An integer child element left at 0 when absent; this class sets no unit or minimum.
        /// </summary>
        private int _Overtime;
        public int Overtime
        {
            get { return _Overtime; }
            set { _Overtime = value; }
        }

        private int _ResendCount;
	    public int ResendCount
	    {
		    get { return _ResendCount;}
		    set { _ResendCount = value;}
	    }

        /// <summary>
        /// Null when the element is missing; this class creates no default LogInfo.
        /// </summary>
        private LogInfo _LogInfos;
        public LogInfo LogInfos
        {
            get { return _LogInfos; }
            set { _LogInfos = value; }
        }
        /// <summary>
        /// 数据缓存设置
        /// </summary>
        private DataStore _StoreConfig;
        /// <summary>
        /// Null when the element is missing, like the other object-valued settings.
        /// </summary>
        public DataStore StoreConfig
        {
            get { return _StoreConfig; }
            set { _StoreConfig = value; }
        }

        /// <summary>
        /// 数采仪MN、IP+port日志开关
        /// </summary>
        private bool _DGIMNIPLog;
        /// <summary>
        /// A child element parsed as xs:boolean; it is false when absent.
        /// </summary>
        public bool DGIMNIPLog
        {
            get { return _DGIMNIPLog; }
            set { _DGIMNIPLog = value; }
        }

    }
}
