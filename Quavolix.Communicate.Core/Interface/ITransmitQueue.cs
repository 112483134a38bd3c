using System;
using System.Net;

using Quavolix.Communicate.Common.Buffer;

namespace Quavolix.Communicate.Core.Interface
{
    /// <summary>
    /// 转发器通道接口
    /// </summary>
    public interface ITransmitQueue : IDisposable
    {
        /// <summary>
        /// 设备标识
        /// </summary>
        string MN { get; set; }

        /// <summary>
        /// 目标IP和端口
        /// </summary>
        IPEndPoint TargertIPEndPoint { get; set; }

        /// <summary>
        /// 转发原始数据包
        /// </summary>
        /// <param name="package">数据包</param>
        void Push(string package);
    }
}
