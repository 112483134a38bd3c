/*
 * Holds the pollutant list deserialized from pollutant.xml and a code-keyed dictionary that
 * ConfigManager builds from it after loading.
 */
using System.Collections.Generic;
using Quavolix.Communicate.Config.Entity;

namespace Quavolix.Communicate.Config
{
    public class PollutantConfig
    {
        private List<Pollutant> _Pollutants;

        public List<Pollutant> Pollutants
        {
            get { return _Pollutants; }
            set { _Pollutants = value; }
        }

        private Dictionary<string, Pollutant> _PollutantDict;
        /// <summary>
        /// XmlIgnore and without an initializer, it is null after deserialization until
        /// ConfigManager.LoadPollutant creates and fills it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Dictionary<string, Pollutant> PollutantDict
        {
            get { return _PollutantDict; }
            set { _PollutantDict = value; }
        }
    }
}
