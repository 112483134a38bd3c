/*
 * Describes one command entry deserialized from command.xml. Most members are plain attributes.
 * The DataFormat setter rewrites a comma-separated list of field names into positional
 * placeholders and keeps the names in DataFormatList. GetDataTemplate then turns those names into
 * a dictionary of empty values.
 */
using System;
using System.Collections.Generic;

namespace Quavolix.Communicate.Config.Entity
{
    public class Command
    {
        private string _Version;
        [System.Xml.Serialization.XmlAttribute]
        public string Version
        {
            get { return _Version; }
            set { _Version = value; }
        }

        /// <summary>
        /// Inner key of ConfigManager's CommandDict, so together with SessionSource it selects a
        /// command.
        /// </summary>
        private string _CN;
        [System.Xml.Serialization.XmlAttribute]
        public string CN
        {
            get { return _CN; }
            set
            {
                _CN = value;
            }
        }

        private string _CommandType;
        [System.Xml.Serialization.XmlAttribute]
        public string CommandType
        {
            get { return _CommandType; }
            set { _CommandType = value; }
        }

        /// <summary>
        /// 会话状态,必须有默认状态--Default
        /// sessionState="SupperRequest,Request,SendData,Notice"
        /// </summary>
        private string _SessionState;
        [System.Xml.Serialization.XmlAttribute]
        public string SessionState
        {
            get { return _SessionState; }
            set { _SessionState = value; }
        }

        /// <summary>
        /// 会话起始部分
        /// </summary>
        private string _SessionSource;
        /// <summary>
        /// Outer key of ConfigManager's CommandDict; GetCommand's sessionSource argument must match
        /// it exactly.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string SessionSource
        {
            get { return _SessionSource; }
            set { _SessionSource = value; }
        }

        /// <summary>
        /// 会话目标部分
        /// </summary>
        private string _SessionTarget;
        [System.Xml.Serialization.XmlAttribute]
        public string SessionTarget
        {
            get { return _SessionTarget; }
            set { _SessionTarget = value; }
        }

        /// <summary>
        /// Has no XmlAttribute, so XmlSerializer reads it from a child element rather than an
        /// attribute; the same applies to ToSourceCommandFormat and DataFormat.
        /// </summary>
        private string _ToTargetCommandFormat;
        public string ToTargetCommandFormat
        {
            get { return _ToTargetCommandFormat; }
            set { _ToTargetCommandFormat = value; }
        }

        private string _ToSourceCommandFormat;
        public string ToSourceCommandFormat
        {
            get { return _ToSourceCommandFormat; }
            set { _ToSourceCommandFormat = value; }
        }

        /// <summary>
        /// Starts empty so the getter never returns null before the setter has run.
        /// </summary>
        private string _DataFormat = string.Empty;
        /// <summary>
        /// 数据区的数据格式,逗号分隔
        /// {0},{1},{2}
        /// </summary>
        public string DataFormat
        {
            get { return _DataFormat; }
            set
            {
                _DataFormat = value;
                List<string> lists = new List<string>();
                // Splits on commas and drops empty pieces without trimming: "a,,b" gives
                // ["a","b"], while "a, b" keeps " b" with its leading space.
                if (!string.IsNullOrEmpty(value))
                    lists.AddRange(value.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries));
                // Discards the raw text assigned above; the stored format is rebuilt only from the
                // count of names.
                _DataFormat = string.Empty;
                for (int i = 0; i < lists.Count; i++)
                {
                    // The tripled braces emit literal braces around the index. For "Rtd,Flag" the
                    // loop builds "{0},{1},".
                    _DataFormat += string.Format("{{{0}}}{1}", i, ",");
                }
                // Removes the trailing comma, turning "{0},{1}," into "{0},{1}". With no names the
                // string stays empty and nothing is removed.
                if (_DataFormat != null && _DataFormat.Length > 0)
                {
                    _DataFormat = _DataFormat.Remove(_DataFormat.Length - 1);
                }
                // DataFormatList is only set through this setter; until DataFormat has been
                // assigned it is empty.
                DataFormatList = lists;
            }
        }

        /// <summary>
        /// Initialized so that DataFormatList and GetDataTemplate work on a command whose
        /// DataFormat was never set.
        /// </summary>
        private List<string> _DataFormatList = new List<string>();
        /// <summary>
        /// 数据区分拆模板
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<string> DataFormatList
        {
            get { return _DataFormatList; }
            private set { _DataFormatList = value; }
        }

        /// <summary>
        /// Builds a new dictionary on each call, keyed by the raw field names in order, each mapped
        /// to an empty string. Dictionary.Add throws on a repeated name, so "Rtd,Rtd" makes this
        /// call fail.
        /// </summary>
        public Dictionary<string, string> GetDataTemplate()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Empty if DataFormat was never assigned.
            for (int i = 0; i < DataFormatList.Count; i++)
            {
                dict.Add(DataFormatList[i], string.Empty);
            }
            return dict;
        }
    }
}
