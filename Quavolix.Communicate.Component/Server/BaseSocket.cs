/*
 * Holds a TCP socket that subclasses create and bind to a given endpoint.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Quavolix.Communicate.Component.Server
{
    public class BaseSocket
    {
        protected Socket _ConnectionSocket;
        protected virtual void CreateSocket(IPEndPoint ipEndPoint)
        {
            if (ipEndPoint == null)
            {
                throw new Exception("IPEndPoint is null.");
            }

            // Uses the endpoint's address family, so IPv4 and IPv6 endpoints both work. The socket
            // is bound here but does not listen or connect.
            _ConnectionSocket = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            _ConnectionSocket.Bind(ipEndPoint);
        }
    }
}
