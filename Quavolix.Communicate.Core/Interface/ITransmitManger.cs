using System;
using Quavolix.Communicate.Common.Buffer;

namespace Quavolix.Communicate.Core.Interface
{
    /// <summary>
    /// 转发器协调器接口
    /// </summary>
    public interface ITransmitManger : IDisposable
    {
        /// <summary>
        /// 捕捉上位机原始报文处理函数
        /// </summary>
        /// <param name="originalPackages">原始报文</param>
        void OnOriginalPackagesCatch(string serverIdentity, string dgiIdentity, string packageType, StringBuffer originalPackages);
    }
}
