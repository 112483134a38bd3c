/*
 * Declares a callback type that takes a SocketLink and returns nothing.
 */
using Quavolix.Communicate.Core.LinkToken;

namespace Quavolix.Communicate.Component.Redis
{
    public delegate void OnReceivePacket(SocketLink socketLink);
}
