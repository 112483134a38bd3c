/*
 * Maps device identities to sockets and splits incoming socket data into datagram and packet
 * pairs, raising RecievePacket for each pair. Packets addressed to this server are sent on to the
 * device's socket, and the outcome comes back as notice packets through the same event. Raw
 * traffic is reported through OriginalPackagesCatch. Both events call their handlers with
 * BeginInvoke, so handlers run asynchronously and their exceptions never reach these methods.
 */
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Core.Event;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Core.LinkToken;
using Quavolix.Communicate.Core.Package;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace Quavolix.Communicate.Component.Link
{
	public abstract class BaseLinkManager : ILinkManager
	{
		private ConcurrentDictionary<string, Socket> _SocketDict = new ConcurrentDictionary<string, Socket>();

		private string _ServerIdentity;

		public virtual string ServerIdentity
		{
			get => _ServerIdentity;
			private set => _ServerIdentity = value;
		}

		public virtual void OnRecieveLink(SocketLinkToken socketLink)
		{
			try
			{
				StringBuffer originalPackages;
				// The result alternates entries: even indexes hold datagrams and odd indexes hold
				// the matching packets.
				StringBuffer packetsFromDatagram = PackageTool.GetPacketsFromDatagram(socketLink.DataBuffer, out originalPackages);
				string identity = string.Empty;
				if (packetsFromDatagram.Count > 0)
				{
					// The identity read from the first datagram is used for every packet in this
					// read.
					identity = ProtocolTool.GetPacketIdentity(packetsFromDatagram[0]);
				}
				if (originalPackages != null)
				{
					TriggerOriginalPackagesCatch(ServerIdentity, identity, PackageType.Recived, originalPackages);
				}
				if (!string.IsNullOrEmpty(identity))
				{
					// Storing the identity on the token lets OnCloseLink find the socket entry
					// later.
					socketLink.Identity = identity;
					RegistLink(identity, socketLink.ConnectSocket);
				}
				// Each pass consumes two entries through ++i, so a count of 4 gives the pairs
				// (0,1) and (2,3).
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
			}
			catch (Exception ex)
			{
				ExceptionLogger.Write($"OnRecieveLink错误信息{ex.Message},StackTrace={ex.StackTrace},TargetSite={ex.TargetSite}");
			}
		}

		public void OnCloseLink(SocketLinkToken socketLink)
		{
			try
			{
				Socket value;
				// The closed link's socket is already closed; a device that linked again meanwhile
				// keeps its new, connected socket.
				if (socketLink != null && socketLink.Identity != null && _SocketDict.TryGetValue(socketLink.Identity, out value) && !value.Connected)
				{
					((ICollection<KeyValuePair<string, Socket>>)_SocketDict).Remove(new KeyValuePair<string, Socket>(socketLink.Identity, value));
				}
			}
			catch (Exception ex)
			{
				ExceptionLogger.Write($"错误信息{ex.Message},StackTrace={ex.StackTrace},TargetSite={ex.TargetSite}");
			}
		}

		public virtual void OnRecievePacket(string target, PackageEntity packageEntity)
		{
			// Packets aimed at another server identity are ignored.
			if (target == ServerIdentity)
			{
				StringBuffer stringBuffer = new StringBuffer(2);
				PackageEntity notice = null;
				Socket socket = FindLink(packageEntity.MN);
				// With no registered socket, a Notice_Lose notice is raised instead of sending.
				if (socket == null)
				{
					notice = new PackageEntity
					{
						Datagram = ProtocolTool.Notice(ProtocolTool.Notice_Lose, packageEntity.MN, packageEntity.QN),
						MN = packageEntity.MN
					};
					TriggerRecievePacket(ServerIdentity, notice);
				}
				else if (packageEntity.Datagram.Contains("PolId=,") || packageEntity.Datagram.Contains("PolId=;") || packageEntity.Datagram.Contains("PolId=&"))
				{
					TriggerRecievePacket(ServerIdentity, new PackageEntity
					{
						Datagram = ProtocolTool.Notice(ProtocolTool.Notice_LossPoll, packageEntity.MN, packageEntity.QN),
						MN = packageEntity.MN
					});
					notice = new PackageEntity
					{
						Datagram = ProtocolTool.NoticeLossPoll(packageEntity.MN, packageEntity.QN),
						MN = packageEntity.MN,
						QN = packageEntity.QN
					};
					TriggerRecievePacket(ServerIdentity, notice);
				}
				else
				{
					// The datagram is packed into its wire form and sent as UTF-8.
					string packet = PackageTool.PackDatagramOfPacket(packageEntity.Datagram);
					byte[] bytes = Encoding.UTF8.GetBytes(packet);
					try
					{
						stringBuffer.Push("send:" + packet);
						socket.Send(bytes, 0, bytes.Length, SocketFlags.None);
						if (stringBuffer != null)
						{
							TriggerOriginalPackagesCatch(ServerIdentity, packageEntity.MN, PackageType.Send, stringBuffer);
						}
					}
					catch (Exception)
					{
						// A failed send raises Notice_Failure and returns, so no success notice
						// follows.
						notice = new PackageEntity
						{
							Datagram = ProtocolTool.Notice(ProtocolTool.Notice_Failure, packageEntity.MN, packageEntity.QN),
							MN = packageEntity.MN
						};
						TriggerRecievePacket(ServerIdentity, notice);
						return;
					}
					notice = new PackageEntity
					{
						Datagram = ProtocolTool.Notice(ProtocolTool.Notice_Success, packageEntity.MN, packageEntity.QN),
						MN = packageEntity.MN
					};
					TriggerRecievePacket(ServerIdentity, notice);
				}
			}
		}

		public event PacketEvent RecievePacket;

		public event OriginalPackagesCatchEvent OriginalPackagesCatch;

		public void RegistLink(string identity, Socket socket)
		{
			// An existing entry is replaced only when the new socket has a different handle.
			_SocketDict.AddOrUpdate(identity, socket, delegate(string key, Socket link)
			{
				if (link.Handle != socket.Handle)
				{
					link = socket;
				}
				return link;
			});
		}

		public Socket FindLink(string identity)
		{
			Socket value;
			// Returns null when the identity was never registered or has been removed.
			_SocketDict.TryGetValue(identity, out value);
			return value;
		}

		public void RemoveLink(string identity)
		{
			Socket value;
			_SocketDict.TryRemove(identity, out value);
		}

		protected void TriggerRecievePacket(string serverIdentity, PackageEntity packageEntity)
		{
			// The event is copied to a local first, so a handler removed between the check and the
			// loop cannot leave a null.
			PacketEvent recievePacket = RecievePacket;
			if (recievePacket != null)
			{
				foreach (PacketEvent handler in recievePacket.GetInvocationList())
				{
					// Each handler is started separately, so one slow or failing handler does not
					// hold up the others.
					handler.BeginInvoke(serverIdentity, packageEntity, null, null);
				}
			}
		}

		protected void TriggerOriginalPackagesCatch(string serverIdentity, string identity, string packageType, StringBuffer originalPackages)
		{
			OriginalPackagesCatchEvent originalPackagesCatch = OriginalPackagesCatch;
			if (originalPackagesCatch != null)
			{
				foreach (OriginalPackagesCatchEvent handler in originalPackagesCatch.GetInvocationList())
				{
					handler.BeginInvoke(serverIdentity, identity, packageType, originalPackages, null, null);
				}
			}
		}
	}
}
