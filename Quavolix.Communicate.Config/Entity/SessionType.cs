/*
 * Describes one session type entry, named by SessionTypeName and SessionState, with three
 * state-name constants. ConfigManager indexes entries by name and then by state. The constants are
 * not serialized, so they act only as fixed strings for comparison in code.
 */
namespace Quavolix.Communicate.Config.Entity
{
    public class SessionType
    {
        /// <summary>
        /// 设备会话:请求
        /// </summary>
        public const string Request = "Request";
        /// <summary>
        /// 设备会话:发送数据
        /// </summary>
        public const string SendData = "SendData";
        /// <summary>
        /// 设备会话:通知
        /// </summary>      
        public const string Notice = "Notice";

        private string _SessionTypeName;
        [System.Xml.Serialization.XmlAttribute]
        public string SessionTypeName
        {
            get { return _SessionTypeName; }
            set { _SessionTypeName = value; }
        }

        /// <summary>
        /// Inner key in ConfigManager's SessionTypeDict; GetSessionType's state argument must match
        /// it exactly.
        /// </summary>
        private string _SessionState;
        [System.Xml.Serialization.XmlAttribute]
        public string SessionState
        {
            get { return _SessionState; }
            set { _SessionState = value; }
        }
    }
}
