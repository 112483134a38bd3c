/*
 * Loads ResultConfig.xml once, in the static constructor, then copies each of its three key/value
 * lists into the matching dictionary so that DealPackage can translate reply codes by key.
 */
using Quavolix.Communicate.AutoMonitorControl.Entities;
using Quavolix.Communicate.Common.Serialize;

namespace Quavolix.Communicate.AutoMonitorControl.Access
{
    public class ConfigAdapter
    {
        /// <summary>
        /// Shared by all callers; its dictionaries are empty until LoadConfig has copied the lists
        /// into them.
        /// </summary>
        public static ResultConfig ResultConfig;
        /// <summary>
        /// 静态构造方法
        /// </summary>
        static ConfigAdapter()
        {
            LoadConfig();
        }
        /// <summary>
        /// 类都是静态
        /// 构造函数静态构造最好
        /// </summary>
        private static void LoadConfig()
        {
            ResultConfig = XmlSerialize<ResultConfig>.DeSerialize("ResultConfig.xml");
            foreach (var item in ResultConfig.ExecuteResults)
            {
                // Dictionary.Add throws on a repeated key, so a duplicate key in the file fails
                // the type initializer and every later use of ConfigAdapter throws
                // TypeInitializationException.
                ResultConfig.ExecuteResultDic.Add(item.key,item.value);
            }
            foreach (var item in ResultConfig.RequestResults)
            {
                ResultConfig.RequestResultDic.Add(item.key, item.value);
            }
            foreach (var item in ResultConfig.SysCmdParms)
            {
                ResultConfig.SysCmdParmDic.Add(item.key, item.value);
            }
        }
    }
}
