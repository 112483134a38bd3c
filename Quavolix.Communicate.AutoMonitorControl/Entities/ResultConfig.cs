/*
 * Root object of ResultConfig.xml. XmlSerializer binds three attribute-based key/value lists
 * through the public properties. Three XmlIgnore dictionaries sit alongside them, and
 * ConfigAdapter fills these from the lists after loading.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


namespace Quavolix.Communicate.AutoMonitorControl.Entities
{
    /// <summary>
    /// 配置文件结果对象
    /// </summary>
    public class ResultConfig
    {
        public ResultConfig resultConfig;
        /// <summary>
        /// 应答标识
        /// </summary>
        private List<ExecuteResult> _executeResults;
        /// <summary>
        /// 请求标识
        /// </summary>
        private List<RequestResult> _requestResults;
        /// <summary>
        /// 指令参数
        /// </summary>
        private List<SysCmdParm> _sysCmdParms;
        /// <summary>
        /// 应答标识
        /// </summary>
        public List<ExecuteResult> ExecuteResults
        {
            get { return _executeResults; }
            set { _executeResults = value; }
        }
        /// <summary>
        /// 请求标识
        /// </summary>
        public List<RequestResult> RequestResults
        {
            get { return _requestResults; }
            set { _requestResults = value; }
        }
        /// <summary>
        /// 指令参数
        /// </summary>
        public List<SysCmdParm> SysCmdParms
        {
            get { return _sysCmdParms; }
            set { _sysCmdParms = value; }
        }

        /// <summary>
        /// Not part of the XML; empty until ConfigAdapter.LoadConfig copies RequestResults in, then
        /// looked up by QnRtn in DealPackage.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> RequestResultDic = new Dictionary<string, string>();
        /// <summary>
        /// Looked up by ExeRtn in DealPackage, including the 9999 code that SendQueue sets on a
        /// timeout.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> ExecuteResultDic = new Dictionary<string, string>();
        [XmlIgnore]
        public Dictionary<string, string> SysCmdParmDic = new Dictionary<string, string>();
    }
}
