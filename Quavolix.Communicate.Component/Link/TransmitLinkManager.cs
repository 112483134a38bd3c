using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Core.LinkToken;
using Quavolix.Communicate.Core.Package;

namespace Quavolix.Communicate.Component.Link
{
	public class TransmitLinkManager : BaseLinkManager
	{
		public override string ServerIdentity => "Transmit";

		public override void OnRecieveLink(SocketLinkToken socketLink)
		{
			StringBuffer _OriginalPackages;
			StringBuffer packetsFromDatagram = PackageTool.GetPacketsFromDatagram(socketLink.DataBuffer, out _OriginalPackages);
			string text = string.Empty;
			if (packetsFromDatagram.Count > 0)
			{
				text = ProtocolTool.GetPacketIdentity(packetsFromDatagram[0]);
			}
			for (int i = 0; i < packetsFromDatagram.Count; i++)
			{
				PackageEntity packageEntity = new PackageEntity
				{
					Datagram = packetsFromDatagram[i],
					Packet = packetsFromDatagram[++i],
					MN = text
				};
				TriggerRecievePacket(ServerIdentity, packageEntity);
			}
			if (_OriginalPackages != null)
			{
				TriggerOriginalPackagesCatch(ServerIdentity, text, PackageType.Recived, _OriginalPackages);
			}
		}

		public override void OnRecievePacket(string target, PackageEntity packageEntity)
		{
		}
	}
}
