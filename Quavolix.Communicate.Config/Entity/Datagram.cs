/*
 * Shares one set of packet framing parameters across the process through static properties:
 * header, length-field width, CRC switch and width, tail, and command-area width. The static
 * constructor sets the defaults. Because every setter is public, any code can change a value, and
 * the change is seen by every user. ConfigManager replaces CheckCRC with the server.xml value when
 * it initializes.
 */
namespace Quavolix.Communicate.Config.Entity
{
    public class Datagram
    {
        /// <summary>
        /// 数据包-包头
        /// </summary>
        private static string _Head;
        /// <summary>
        /// 数据包-包头
        /// </summary>
        public static string Head
        {
            get { return _Head; }
            set { _Head = value; }
        }

        /// <summary>
        /// 数据包长度
        /// </summary>
        private static int _PacketLength;
        /// <summary>
        /// 数据包长度
        /// </summary>
        public static int PacketLength
        {
            get { return _PacketLength; }
            set { _PacketLength = value; }
        }

        /// <summary>
        /// CRC校验开关
        /// </summary>
        private static bool _CheckCRC;
        /// <summary>
        /// CRC校验开关
        /// </summary>
        public static bool CheckCRC
        {
            // Reached from ConfigManager's static constructor; that assignment forces this class's
            // static constructor to run first, so the default never overwrites the configured
            // value.
            get { return Datagram._CheckCRC; }
            set { Datagram._CheckCRC = value; }
        }

        /// <summary>
        /// CRC校验码
        /// </summary>
        private static int _CRCLength;
        /// <summary>
        /// CRC校验码
        /// </summary>
        public static int CRCLength
        {
            get { return _CRCLength; }
            set { _CRCLength = value; }
        }

        /// <summary>
        /// 数据包-包尾 
        /// </summary>
        private static string _Tail;
        /// <summary>
        /// 数据包-包尾 
        /// </summary>
        public static string Tail
        {
            get { return _Tail; }
            set { _Tail = value; }
        }

        /// <summary>
        /// 指令区定长10
        /// </summary>
        private static int _StrapLength;
        /// <summary>
        /// 指令区定长10
        /// </summary>
        public static int StrapLength
        {
            get { return _StrapLength; }
            set { _StrapLength = value; }
        }

        /// <summary>
        /// Runs once, before the first access to any static member, and fills every property.
        /// Values changed later through the setters are not reset.
        /// </summary>
        static Datagram()
        {
            Head = "##";
            PacketLength = 4;
            // Only a default; ConfigManager overwrites it with ServerConfig.CheckCRC.
            CheckCRC = true;
            CRCLength = 4;
            // The tail is the two characters carriage return and line feed.
            Tail = "\r\n";
            StrapLength = 10;
        }
    }

}
