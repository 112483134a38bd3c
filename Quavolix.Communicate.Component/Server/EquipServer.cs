/*
 * Listening server fixed to the Equip identity, configured with port, connection limit and idle
 * timeout.
 */
using Quavolix.Communicate.Core.Interface;

namespace Quavolix.Communicate.Component.Server
{
    public class EquipServer : BaseServer
    {
        public  EquipServer(int port,int maxConnectNum,int deadConnectMins)
    : base("Equip",port,maxConnectNum,deadConnectMins)
        { 
        }
    }
}
