/*
 * Listening server fixed to the Transmit identity, configured with port, connection limit and idle
 * timeout.
 */
using Quavolix.Communicate.Core.Interface;

namespace Quavolix.Communicate.Component.Server
{
    public class TransmitServer : BaseServer
    {
        public  TransmitServer(int port,int maxConnectNum,int deadConnectMins)
        : base("Transmit",port,maxConnectNum,deadConnectMins)
        {
        }

    }
}
