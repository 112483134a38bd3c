/*
 * Holds the command and session-type definitions read from command.xml, together with two nested
 * lookup tables built from them after loading. Only the two lists take part in XML serialization.
 * The XmlIgnore dictionaries start null and are filled by ConfigManager.LoadCommand.
 */
using System.Collections.Generic;
using Quavolix.Communicate.Common.Collections;
using Quavolix.Communicate.Config.Entity;

namespace Quavolix.Communicate.Config
{
    public class CommandConfig
    {
        /// <summary>
        /// Filled from the XML; it may stay null when the file has no such entries, and
        /// ConfigManager only reads it after checking for null.
        /// </summary>
        private List<SessionType> _SessionTypes;

        public List<SessionType> SessionTypes
        {
            get { return _SessionTypes; }
            set { _SessionTypes = value; }
        }

        /// <summary>
        /// Source list for CommandDict. ConfigManager replaces a null value with an empty list
        /// before iterating it.
        /// </summary>
        private List<Command> _Commands;
        /// <summary>
        /// xml定义数据列表
        /// </summary>
        public List<Command> Commands
        {
            get { return _Commands; }
            set { _Commands = value; }
        }

        /// <summary>
        /// Outer key is a command's SessionSource and inner key is its CN, as written by
        /// ConfigManager.LoadCommand; GetCommand reads it in the same order.
        /// </summary>
        private DataValue<DataValue<Command>> _CommandDict;
        /// <summary>
        /// 指令键值对
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DataValue<DataValue<Command>> CommandDict
        {
            get { return _CommandDict; }
            set { _CommandDict = value; }
        }

        /// <summary>
        /// Outer key is SessionTypeName and inner key is SessionState, as written by
        /// ConfigManager.LoadCommand and read by GetSessionType.
        /// </summary>
        private DataValue<DataValue<SessionType>> _SessionTypeDict;
        /// <summary>
        /// 会话类型
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DataValue<DataValue<SessionType>> SessionTypeDict
        {
            get { return _SessionTypeDict; }
            set { _SessionTypeDict = value; }
        }
    }
}
