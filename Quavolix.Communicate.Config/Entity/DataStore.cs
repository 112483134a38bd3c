/*
 * Holds the data cache settings from server.xml: two integer attributes, a save path read from a
 * child element, and two separator constants. XmlSerializer does not serialize constants, so the
 * separators are fixed in code and cannot be set from the file.
 */
namespace Quavolix.Communicate.Config.Entity
{
    public class DataStore
    {
        /// <summary>
        /// 数据分隔符号
        /// </summary>
        public const string DataSeparator = ",";

        /// <summary>
        /// 数据内部元素分割符
        /// </summary>
        public const string InnerSeparator = "|";

        /// <summary>
        /// Read from an attribute; a non-integer value makes deserialization of the whole file
        /// fail.
        /// </summary>
        private int _PacketAmount;
        [System.Xml.Serialization.XmlAttribute]
        public int PacketAmount
        {
            get { return _PacketAmount; }
            set { _PacketAmount = value; }
        }

        private int _CacheTimeout;
        [System.Xml.Serialization.XmlAttribute]
        public int CacheTimeout
        {
            get { return _CacheTimeout; }
            set { _CacheTimeout = value; }
        }

        /// <summary>
        /// Has no XmlAttribute, so it comes from a child element; the path is not checked or
        /// created here.
        /// </summary>
        private string _SavePath;
        public string SavePath
        {
            get { return _SavePath; }
            set { _SavePath = value; }
        }
    }
}
