/*
 * Checks idle-link handling without the shared fixture. The first test runs a private EquipServer
 * on port 19230 with one slot and a zero-minute idle limit, and waits for a silent socket to be
 * closed. It then polls until a new device link on the freed slot has its data picked up. The
 * second test checks that a SocketLink disposed through IDisposable closes its socket, as seen
 * from the other end.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolix.Communicate.Component.Server;
using Quavolix.Communicate.Core.LinkToken;
using Xunit;

namespace Quavolix.Communicate.Tests
{
    /// <summary>
    /// The idle-link monitor that CommunicateServer starts for its Equip and Transmit servers.
    /// </summary>
    public class IdleLinkTests
    {
        [Fact]
        public void IdleLinkIsClosedAndItsSlotServesTheNextLink()
        {
            const int port = 19230;
            // DeadConnectMins 0: the next once-a-minute check drops any link; one slot only.
            EquipServer server = new EquipServer(port, 1, 0);
            ManualResetEventSlim received = new ManualResetEventSlim();
            // The event is set when the server raises RecieveLink. The poll below treats that as
            // proof that a new link was served.
            server.RecieveLink += link => received.Set();
            server.Start();
            // The monitor is started after the listener.
            server.StartSocketMonitor();
            try
            {
                using (Socket idle = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    idle.Connect(IPAddress.Loopback, port);
                    // 75 seconds outlasts the once-a-minute check. A Receive result of 0 means the
                    // server closed the link, while a timeout would throw and fail the test.
                    idle.ReceiveTimeout = 75000;

                    Assert.Equal(0, idle.Receive(new byte[16]));
                }
                // The slot comes back when the link's pending receive ends, just after the close.
                Assert.NotNull(Wait.For(() =>
                {
                    using (Peer device = new Peer(port))
                    {
                        device.Send(Packets.Data2011(Packets.NewMn("IDL"), Packets.NewQn(), 4));
                        return received.Wait(1000) ? "received" : null;
                    }
                }, 10));
            }
            finally
            {
                server.Dispose();
            }
        }

        [Fact]
        public void SocketLinkDisposedAsAnyDisposableClosesItsSocket()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                SocketLink link = new SocketLink(8192) { clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) };
                link.clientSocket.Connect((IPEndPoint)listener.LocalEndpoint);
                using (Socket peer = listener.AcceptSocket())
                {
                    ((IDisposable)link).Dispose();
                    peer.ReceiveTimeout = 5000;

                    // A Receive result of 0 is the orderly close seen from the accepting side.
                    // Within the 5-second timeout, anything else fails the test.
                    Assert.Equal(0, peer.Receive(new byte[16]));
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
