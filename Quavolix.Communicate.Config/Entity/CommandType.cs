namespace Quavolix.Communicate.Config.Entity
{
    /// <summary>
    /// String constants for the values a Command's CommandType attribute can hold.
    /// </summary>
    public class CommandType
    {
        /// <summary>
        /// init
        /// </summary>
        public const string Init = "Init";//设置连接初始状态
        /// <summary>
        /// data
        /// </summary>
        public const string Data = "Data";//实时
        /// <summary>
        /// parm
        /// </summary>
        public const string Parm = "Parm";//分钟
        /// <summary>
        /// control
        /// </summary>
        public const string Control = "Control";//控制指令,先注册一个指令
        /// <summary>
        /// SessionCommand
        /// </summary>
        public const string Session = "Session";//会话指令
    }
}
