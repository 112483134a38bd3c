/*
 * XML key/value pair that ConfigAdapter copies into RequestResultDic, used to translate QnRtn
 * codes.
 */
using System.Xml.Serialization;

namespace Quavolix.Communicate.AutoMonitorControl.Entities
{
    public class RequestResult
    {
        [XmlAttribute]
        public string key { get; set; }

        [XmlAttribute]
        public string value { get; set; }
    }
}
