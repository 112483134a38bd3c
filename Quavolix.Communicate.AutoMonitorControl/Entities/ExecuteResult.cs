/*
 * XML key/value pair that ConfigAdapter copies into ExecuteResultDic, used to translate ExeRtn
 * codes.
 */
using System.Xml.Serialization;

namespace Quavolix.Communicate.AutoMonitorControl.Entities
{
    public class ExecuteResult
    {
        [XmlAttribute]
        public string key { get; set; }

        [XmlAttribute]
        public string value { get; set; }
    }
}
