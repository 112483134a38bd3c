/*
 * Loads four XML configuration files from the working directory once, then serves them through
 * static getters. The static constructor runs before the first use of any member and loads server,
 * pollutant, command and transmit settings in that order. It then copies the server's CRC switch
 * into the shared Datagram settings. The pollutant and command loaders replace null collections
 * with empty ones and index the loaded lists into dictionaries, so the lookup methods need only
 * key checks. Any exception thrown during loading comes out as a TypeInitializationException on
 * that access and on every later one.
 */
using System.Collections.Generic;
using Quavolix.Communicate.Common.Collections;
using Quavolix.Communicate.Common.Serialize;
using Quavolix.Communicate.Config.Entity;

namespace Quavolix.Communicate.Config
{
    public class ConfigManager
    {
        #region
        /// <summary>
        /// 服务端配置文档实体对象
        /// </summary>
        private static ServerConfig _ServerConfig;
        /// <summary>
        /// 污染物字典文档实体对象
        /// </summary>
        private static PollutantConfig _PollutantConfig;
        /// <summary>
        /// 指令说明文档对象
        /// </summary>
        private static CommandConfig _CommandConfig;
        /// <summary>
        /// Transmit.xml文件-有关转发的需要的数据
        /// </summary>
        private static TransmitConfig _TransmitConfig;
        #endregion
        #region
        /// <summary>
        /// 构造函数
        /// </summary>
        static ConfigManager()
        {
            _ServerConfig = null;
            _PollutantConfig = null;
            _CommandConfig = null;
            _TransmitConfig = null;
            // LoadServerConfig must come first, because the line after these calls reads
            // _ServerConfig.CheckCRC.
            LoadServerConfig();
            LoadPollutant();
            LoadCommand();
            LoadTransmit();

            // Datagram's own static constructor has already set its default of true before this
            // assignment runs, so the value from server.xml is the one that remains.
            Datagram.CheckCRC = _ServerConfig.CheckCRC; //通过配置文件加载CRC校验
        }
        #endregion

        /// <summary>
        /// 加载配置文件
        /// </summary>
        private static void LoadServerConfig()
        {
            _ServerConfig = XmlSerialize<ServerConfig>.DeSerialize("server.xml");// 对工作目录下的server.xml进行反序列化
        }
        /// <summary>
        /// 加载污染物配置文件
        /// </summary>
        private static void LoadPollutant()
        {
            // When deserialization yields null, _PollutantConfig stays null and GetPollutant
            // returns null for every code.
            _PollutantConfig = XmlSerialize<PollutantConfig>.DeSerialize("pollutant.xml");
            if (_PollutantConfig == null)
                return;
            // PollutantDict is XmlIgnore and has no initializer, so after deserialization it is
            // null and is created here.
            if (_PollutantConfig.PollutantDict == null)
            {
                _PollutantConfig.PollutantDict = new Dictionary<string, Pollutant>();
            }
            if (_PollutantConfig.Pollutants== null)
            {
                _PollutantConfig.Pollutants = new List<Pollutant>();
            }
            // The first pollutant with a given PolCode wins, and later duplicates are skipped. For
            // example, two entries with PolCode X leave only the first in the dictionary. A
            // pollutant with no PolCode attribute has a null key, and ContainsKey throws on it.
            foreach (Pollutant pollutant in _PollutantConfig.Pollutants)
            {
                if (!_PollutantConfig.PollutantDict.ContainsKey(pollutant.PolCode))
                {
                    _PollutantConfig.PollutantDict.Add(pollutant.PolCode, pollutant);
                }
            }
        }
        /// <summary>
        /// 加载指令配置文件
        /// </summary>
        private static void LoadCommand()
        {
            _CommandConfig = XmlSerialize<CommandConfig>.DeSerialize("command.xml");
            if (_CommandConfig == null)
                return;
            #region 指令说明
            if (_CommandConfig.Commands == null)
            {
                _CommandConfig.Commands = new List<Command>();
            }
            if (_CommandConfig.CommandDict == null)
            {
                _CommandConfig.CommandDict = new DataValue<DataValue<Command>>();
            }
            // There is no duplicate check here, unlike pollutants; each command is written through
            // the indexers as CommandDict[SessionSource][CN].
            foreach (Command item in _CommandConfig.Commands)
            {
                _CommandConfig.CommandDict[item.SessionSource][item.CN]=item;                
            }
            #endregion
            #region 会话说明
            if (_CommandConfig.SessionTypeDict == null)
            {
                _CommandConfig.SessionTypeDict = new DataValue<DataValue<SessionType>>();
            }
            // When the XML has no session types, the list stays null, is not replaced, and
            // SessionTypeDict stays empty.
            if (_CommandConfig.SessionTypes != null)
            {
                foreach (SessionType item in _CommandConfig.SessionTypes)
                {
                    _CommandConfig.SessionTypeDict[item.SessionTypeName][item.SessionState] = item;
                }
            }
            #endregion
        }

        /// <summary>
        /// 加载转发配置文件
        /// </summary>
        private static void LoadTransmit()
        {
            _TransmitConfig = XmlSerialize<TransmitConfig>.DeSerialize("Transmit.xml");
            if (_TransmitConfig == null)
                return;
            // Guarantees a non-null list, so callers of GetTransmitConfig can iterate addresses
            // without a null check once the file has loaded.
            if (_TransmitConfig.TransmitAddresesList == null)
            {
                _TransmitConfig.TransmitAddresesList = new List<TransmitAddress>();
            }
        }

        /// <summary>
        /// 获取服务端配置
        /// </summary>
        public static ServerConfig GetServerConfig()
        {
            // Returns the deserialized object as loaded, or null if deserialization yielded null.
            return _ServerConfig;
        }

        /// <summary>
        /// 获取转发数据配置
        /// </summary>
        public static TransmitConfig GetTransmitConfig()
        {
            return _TransmitConfig;
        }

        /// <summary>
        /// Returns null when the pollutant file did not load or the code is unknown; otherwise it
        /// returns the first loaded pollutant with that code. A null polCode makes ContainsKey
        /// throw.
        /// </summary>
        public static Pollutant GetPollutant(string polCode)
        {
            if (_PollutantConfig == null || !_PollutantConfig.PollutantDict.ContainsKey(polCode))
            {
                return null;
            }
            return _PollutantConfig.PollutantDict[polCode];
        }

        /// <summary>
        /// sessionSource is matched against the SessionSource key used when building CommandDict.
        /// </summary>
        public static Command GetCommand(string sessionSource,string cn)
        {
            // Checks the outer SessionSource key before the inner CN key, so a miss at either
            // level returns null instead of throwing.
            if (_CommandConfig == null || !_CommandConfig.CommandDict.ContainsKey(sessionSource) || !_CommandConfig.CommandDict[sessionSource].ContainsKey(cn))
            {
                return null;
            }
            return _CommandConfig.CommandDict[sessionSource][cn];
        }

        public static CommandConfig GetCommandConfig()
        {
            return _CommandConfig;
        }

        /// <summary>
        /// type matches SessionTypeName and state matches SessionState. A miss at either level, or
        /// an unloaded command file, returns null.
        /// </summary>
        public static SessionType GetSessionType(string type,string state)
        {
            if (_CommandConfig == null || !_CommandConfig.SessionTypeDict.ContainsKey(type) || !_CommandConfig.SessionTypeDict[type].ContainsKey(state))
            {
                return null;
            }
            return _CommandConfig.SessionTypeDict[type][state];
        }

    }
}
