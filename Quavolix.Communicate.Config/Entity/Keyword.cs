/*
 * Holds one keyword definition: a name, description, charset, precision and value, each mapped to
 * an XML attribute. Every member is kept as a string, so this class does not parse or range-check
 * Precision or Value; any numeric meaning is applied by the code that reads them.
 */
namespace Quavolix.Communicate.Config.Entity
{
    public class Keyword
    {
        private string _Name;

        [System.Xml.Serialization.XmlAttribute]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _Describe;
        [System.Xml.Serialization.XmlAttribute]
        public string Describe
        {
            get { return _Describe; }
            set { _Describe = value; }
        }

        private string _Charset;
        [System.Xml.Serialization.XmlAttribute]
        public string Charset
        {
            get { return _Charset; }
            set { _Charset = value; }
        }

        /// <summary>
        /// Kept as text, so a non-numeric precision loads without error.
        /// </summary>
        private string _Precision;
        [System.Xml.Serialization.XmlAttribute]
        public string Precision
        {
            get { return _Precision; }
            set { _Precision = value; }
        }

        /// <summary>
        /// Stored exactly as written in the attribute, with no trimming or conversion.
        /// </summary>
        private string _Value;
        [System.Xml.Serialization.XmlAttribute]
        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
    }
}
