/*
 * XML key/value pair that ConfigAdapter copies into SysCmdParmDic.
 */
using System.Xml.Serialization;

namespace Quavolix.Communicate.AutoMonitorControl.Entities
{
    public class SysCmdParm
    {
        [XmlAttribute]
        public string key { get; set; }

        [XmlAttribute]
        public string value { get; set; }
    }
}
