using System;

using Quavolix.Communicate.Core.Event;

namespace Quavolix.Communicate.Core.Interface
{
    /// <summary>
    /// 报文服务端接口
    /// </summary>
    public interface IServer : IDisposable
    {
        /// <summary>
        /// 名称，服务端/客户端
        /// </summary>
        string ServerIdentity { get; }

        /// <summary>
        /// 收到链路事件
        /// </summary>
        event LinkEvent RecieveLink;

        /// <summary>
        /// 链路断开事件
        /// </summary>
        event LinkEvent CloseLink;
        
        /// <summary>
        /// 启动访问服务
        /// </summary>
        void Start();

        /// <summary>
        /// 关闭并退出访问服务
        /// </summary>
        void Stop();

        /// <summary>
        /// 启动Socket超时监听
        /// </summary>
        void StartSocketMonitor();
    }
}
