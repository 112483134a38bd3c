/*
 * Listening server fixed to the Client identity, configured with port, connection limit and idle
 * timeout.
 */
using Quavolix.Communicate.Core.Interface;

namespace Quavolix.Communicate.Component.Server
{
    public class ClientServer : BaseServer
    {
        public  ClientServer(int port,int maxConnectNum,int deadConnectMins)  
        : base("Client",port,maxConnectNum,deadConnectMins)
        {
        }
    }
}
