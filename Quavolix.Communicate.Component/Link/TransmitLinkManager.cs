/*
 * Link manager for the "Transmit" identity. It splits incoming data into packets and raises them
 * without registering the sender's socket, and it reports the raw traffic after the packets rather
 * than before. Unlike the base class it has no try/catch, so exceptions reach the caller. Packets
 * addressed to it are ignored, so it never sends anything to devices.
 */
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
			StringBuffer originalPackages;
			StringBuffer packetsFromDatagram = PackageTool.GetPacketsFromDatagram(socketLink.DataBuffer, out originalPackages);
			string identity = string.Empty;
			if (packetsFromDatagram.Count > 0)
			{
				identity = ProtocolTool.GetPacketIdentity(packetsFromDatagram[0]);
			}
			// Entries come in datagram and packet pairs, as in the base class.
			for (int i = 0; i < packetsFromDatagram.Count; i++)
			{
				PackageEntity packageEntity = new PackageEntity
				{
					Datagram = packetsFromDatagram[i],
					Packet = packetsFromDatagram[++i],
					MN = identity
				};
				TriggerRecievePacket(ServerIdentity, packageEntity);
			}
			if (originalPackages != null)
			{
				TriggerOriginalPackagesCatch(ServerIdentity, identity, PackageType.Recived, originalPackages);
			}
		}

		/// <summary>
		/// The empty override drops every packet, so no forwarding or notices happen here.
		/// </summary>
		public override void OnRecievePacket(string target, PackageEntity packageEntity)
		{
		}
	}
}
