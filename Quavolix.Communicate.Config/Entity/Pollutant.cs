/*
 * Holds one pollutant entry from pollutant.xml: station type text, code, name, base code and
 * version, all as string attributes. PolCode is the key ConfigManager uses to build its pollutant
 * dictionary and to answer GetPollutant.
 */
using System;

namespace Quavolix.Communicate.Config.Entity
{
    public class Pollutant
    {
        private string _ST;
        [System.Xml.Serialization.XmlAttribute]
        public string ST
        {
            get { return _ST; }
            set { _ST = value; }
        }

        /// <summary>
        /// Lookups match it exactly and case-sensitively, because PollutantDict uses the default
        /// string comparer.
        /// </summary>
        private string _PolCode;
        [System.Xml.Serialization.XmlAttribute]
        public string PolCode
        {
            get { return _PolCode; }
            set { _PolCode = value; }
        }

        private string _PolName;
        [System.Xml.Serialization.XmlAttribute]
        public string PolName
        {
            get { return _PolName; }
            set { _PolName = value; }
        }

        private string _BaseCode;
        [System.Xml.Serialization.XmlAttribute]
        public string BaseCode
        {
            get { return _BaseCode; }
            set { _BaseCode = value; }
        }

        private string _Version;
        [System.Xml.Serialization.XmlAttribute]
        public string Version
        {
            get { return _Version; }
            set { _Version = value; }
        }
    }
}
