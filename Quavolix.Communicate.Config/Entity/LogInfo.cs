/*
 * Holds logging and packet-cache settings, read as attributes of the LogInfos element in
 * ServerConfig. It only stores the values and does not act on them.
 */
namespace Quavolix.Communicate.Config.Entity
{
    public class LogInfo
    {
        private int _LogSaveLimit;
        [System.Xml.Serialization.XmlAttribute]
        public int LogSaveLimit
        {
            get { return _LogSaveLimit; }
            set { _LogSaveLimit = value; }
        }

        /// <summary>
        /// Parsed as xs:boolean by XmlSerializer, so "true", "false", "1" and "0" load, and other
        /// text fails deserialization.
        /// </summary>
        private bool _CachePackage;
        [System.Xml.Serialization.XmlAttribute]
        public bool CachePackage
        {
            get { return _CachePackage; }
            set { _CachePackage = value; }
        }

        private string _PackageSavePath;
        [System.Xml.Serialization.XmlAttribute]
        public string PackageSavePath
        {
            get { return _PackageSavePath; }
            set { _PackageSavePath = value; }
        }

        /// <summary>
        /// An integer attribute; units and enforcement are left to the code that reads it.
        /// </summary>
        private int _PackageSaveLimit;
        [System.Xml.Serialization.XmlAttribute]
        public int PackageSaveLimit
        {
            get { return _PackageSaveLimit; }
            set { _PackageSaveLimit = value; }
        }
    }
}
