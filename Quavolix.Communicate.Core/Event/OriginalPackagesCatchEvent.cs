using Quavolix.Communicate.Common.Buffer;

namespace Quavolix.Communicate.Core.Event
{
    /// <summary>
    /// 捕捉上位机报文代理
    /// </summary>
    /// <param name="originalPackages">原始报文</param>
    public delegate void OriginalPackagesCatchEvent(string serverIdentity, string dgiIdentity, string packageType, StringBuffer originalPackages);
}
