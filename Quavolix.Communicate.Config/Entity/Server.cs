/*
 * Holds the settings of one listening server: an identity, a port, a maximum connection count and
 * a dead-connection timeout. ServerConfig uses this type for three separate blocks, so each block
 * carries its own copy of these values.
 */
namespace Quavolix.Communicate.Config.Entity
{
  public  class Server
    {
        private string _ServerIdentity;
        [System.Xml.Serialization.XmlAttribute]
        public string ServerIdentity
        {
            get { return _ServerIdentity; }
            set { _ServerIdentity = value; }
        }

        /// <summary>
        /// Read as an integer attribute; XmlSerializer does not check that the number is a valid
        /// port.
        /// </summary>
        private int _Port;
        [System.Xml.Serialization.XmlAttribute]
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        private int _MaxConnectNum;
        [System.Xml.Serialization.XmlAttribute]
        public int MaxConnectNum
        {
            get { return _MaxConnectNum; }
            set { _MaxConnectNum = value; }
        }

        /// <summary>
        /// Stored as read; no timer logic uses it within this class.
        /// </summary>
        private int _DeadConnectMins;
        [System.Xml.Serialization.XmlAttribute]
        public int DeadConnectMins
        {
            get { return _DeadConnectMins; }
            set { _DeadConnectMins = value; }
        }
    }
}
