/*
 * Converts between raw packets and sessions in both directions, and reports results only through
 * its two events. An incoming datagram is parsed into a session, tagged with the server it came
 * from and matched to a configured command, then passed to RecieveSession subscribers. An outgoing
 * session is packed for a target server and passed to RecievePacket subscribers as a package. Both
 * events start each subscriber asynchronously, so the adapter does not wait for any handler to
 * finish.
 */
using System;
using Quavolix.Communicate.Core.Event;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Core.Package;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Server;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Core.Session;


namespace Quavolix.Communicate.Component.Protocol
{
    public class SessionAdapter : ISessionAdapter
    {
        #region Events

        public event PacketEvent RecievePacket;
        public event SessionEvent RecieveSession;

        #endregion

        #region To Interface

        //serverIdentity :Equip、Client、Transmit
        public void OnRecievePacket(string serverIdentity, PackageEntity packageEntity)
        {
            ISession session = ProtocolTool.ParsSessionFromPacket(packageEntity.Datagram);
            session.DatagramCurrent = packageEntity.Datagram;
            session.SessionSource = serverIdentity;
            // Packets from the Transmit server are looked up in the Equip command table, so
            // forwarded traffic is matched as equipment commands. Every other source uses its own
            // table.
            if (serverIdentity == BaseServer.Transmit)
            {
                session.Command = ConfigManager.GetCommand(BaseServer.Equip, session.CN);
            }
            else
            {
                session.Command = ConfigManager.GetCommand(session.SessionSource, session.CN);
            }



            // A Notice is raised once, even with no configured command.
            if (session.CN == "Notice")
            {
                TriggerRecieveSession(session, String.Empty);
            }
            else if (session.Command != null)
            {
                TriggerRecieveSession(session, String.Empty);
            }
            else
            {
                // A command that is neither configured nor a Notice is logged with the raw packet
                // and dropped, and no event is raised.
                ExceptionLogger.Write("没有配置、不能识别的命令CN=:" + packageEntity.Packet);
            }
        }

        public void OnRecieveSession(ISession session, string target)
        {
            string content = String.Empty;

            try
            {
                content = ProtocolTool.PackPacketFromSession(session, target);
            }
            catch (Exception ex)
            {
                // On failure nothing is sent to target.
                ExceptionLogger.Write("组包失败：" + ex.ToString());
                return;
            }
            // MN and QN are copied from the session onto the package next to the packed text.
            PackageEntity packageEntity = new PackageEntity
            {
                Datagram = content,
                MN = session.MN,
                QN = session.QN
            };

            TriggerRecievePacket(target, packageEntity);
        }

        #endregion

        #region TriggerEvents

        private void TriggerRecievePacket(string serverIdentity, PackageEntity packageEntity)
        {
            // Copying the delegate first stops a concurrent unsubscribe from nulling it between
            // the check and the loop. Each target is started separately with BeginInvoke, which
            // accepts only single-target delegates, so handlers may run in any order and in
            // parallel.
            PacketEvent handl = RecievePacket;
            if (handl != null)
            {
                foreach (PacketEvent handler in handl.GetInvocationList())
                {
                    handler.BeginInvoke(serverIdentity, packageEntity, null, null);
                }
            }
        }

        private void TriggerRecieveSession(ISession session, String target)
        {
            SessionEvent handl = RecieveSession;
            if (handl != null)
            {
                foreach (SessionEvent handler in handl.GetInvocationList())
                {
                    handler.BeginInvoke(session, target, null, null);
                }
            }
        }

        #endregion
        public SessionAdapter()
        {
        }
    }
}
