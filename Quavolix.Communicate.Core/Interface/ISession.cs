using System;
using System.Collections.Generic;

using Quavolix.Communicate.Core.Event;
using Quavolix.Communicate.Core.Session;
using Quavolix.Communicate.Core.Data;
using Quavolix.Communicate.Config.Entity;

namespace Quavolix.Communicate.Core.Interface
{
    /// <summary>
    /// 协议交互会话接口
    /// </summary>
    public interface ISession : IDisposable
    {
        #region Session参数

        /// <summary>
        /// Session线程key
        /// </summary>
        string SessionKey { get; set; }

        /// <summary>
        /// 数据站时间
        /// </summary>
        string QN { get; set; }

        /// <summary>
        /// 设备标识
        /// </summary>
        string MN { get; set; }

        /// <summary>
        /// 系统编码
        /// </summary>
        string ST { get; set; }

        /// <summary>
        /// 命令编码
        /// </summary>
        string CN { get; set; }

        /// <summary>
        /// 包号
        /// </summary>
        int PNO { get; set; }

        /// <summary>
        /// 总包数
        /// </summary>
        int PNUM { get; set; }

        /// <summary>
        /// 响应标识码
        /// </summary>
        string QnRtn { get; set; }

        /// <summary>
        /// 进度
        /// </summary>
        string ExeRtn { get; set; }

        /// <summary>
        /// 会话来源
        /// </summary>
        string SessionSource { get; set; }

        /// <summary>
        /// 当前通信数据报文
        /// </summary>
        string DatagramCurrent { get; set; }

        /// <summary>
        /// 数据通信密码
        /// </summary>
        string PW { get; set; }

        /// <summary>
        /// 应答标识
        /// </summary>
        bool FlagA { get; set; }

        /// <summary>
        /// 数据拆分标识
        /// </summary>
        bool FlagD { get; set; }

        /// <summary>
        /// 超标报警审核
        /// </summary>
        string FlagV { get; set; }
        #endregion

        /// <summary>
        /// Session发出事件
        /// </summary>
        event SessionEvent SendSession;

        /// <summary>
        /// Session完成事件
        /// </summary>
        event SessionEvent FinishSession;

        /// <summary>
        /// 协议会话状态集合
        /// </summary>
        List<BaseSessionState> SessionStateList { get; }

        /// <summary>
        /// 会话数据
        /// </summary>
        SessionData SessionData { get; }

        /// <summary>
        /// 当前执行命令
        /// </summary>
        Command Command { get; set; }

        /// <summary>
        /// 启动会话
        /// </summary>
        void Start();

        /// <summary>
        /// 会话处理函数
        /// </summary>
        /// <param name="session">协议会话</param>
        void Interaction(ISession session);
    }
}
