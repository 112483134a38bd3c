/*
 * Runs the shared server end to end over real TCP links. Each test opens Peer sockets on the
 * configured equip, client or transmit port and sends framed packets built by Packets. It then
 * waits either on frames that come back, through Peer.WaitFor, or on lines in stored files,
 * through Wait.For and Packets.FindLine. The "server" collection gives every test one
 * ServerFixture, so all of them talk to one server started with cleared log, Redis and forwarding
 * folders. They stay apart only through the fresh MN and QN that each draws from NewMn and NewQn.
 * The waits and sleeps come from the shipped configuration: Overtime, ResendCount and
 * CacheTimeout.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Component.Server;
using Xunit;

namespace Quavolix.Communicate.Tests
{
    /// <summary>
    /// The device, client and transmit jobs of CommunicateServer, over TCP on 127.0.0.1 with the shipped settings.
    /// </summary>
    [Collection("server")]
    public class CommunicateServerTests
    {
        /// <summary>
        /// Read from the configuration on each access. The tests treat it as seconds:
        /// Thread.Sleep(Overtime * 1000) and WaitFor(2 * Overtime + 2).
        /// </summary>
        private static int Overtime { get { return Packets.Config.Overtime; } }

        /// <summary>
        /// Opens a device link and sends a CN=2011 data packet with Flag 5. It then fails the test
        /// unless a CN=9014 frame carrying this MN comes back within 10 seconds. The client tests
        /// rely on that answer to know the server holds the MN before they send requests for it.
        /// The caller owns the returned Peer and must dispose it.
        /// </summary>
        private static Peer RegisteredDevice(string mn)
        {
            Peer device = new Peer(Packets.Config.EquipServer.Port);
            device.Send(Packets.Data2011(mn, Packets.NewQn(), 5));
            Assert.NotNull(device.WaitFor(10, "CN=9014", "MN=" + mn));
            return device;
        }

        [Fact]
        public void DeviceDataIsAnswered9014AndItsValuesStored()
        {
            string mn = Packets.NewMn("DEV"), qn = Packets.NewQn();
            using (Peer device = new Peer(Packets.Config.EquipServer.Port))
            {
                device.Send(Packets.Data2011(mn, qn, 5));
                string answer = device.WaitFor(10, "CN=9014");

                // WaitFor returns frames without their CRLF, because Frames splits on it, so the
                // test adds it back before comparing with a packed frame. The whole frame is
                // compared, CRC included. The answer echoes the QN and MN with PW=123456 and
                // Flag=4.
                Assert.Equal(PackageTool.PackDatagramOfPacket("QN=" + qn + ";ST=91;CN=9014;PW=123456;MN=" + mn + ";Flag=4;CP=&&&&"), answer + "\r\n");
            }
            string folder = Path.Combine(Packets.Base, "Data", "22_2011");
            // Records are comma lines of MN, QN, DataTime, pollutant, value and flag, under a
            // folder named after the packet's ST and CN. The first lookup polls for up to 10
            // seconds. The second pollutant's line is then read once, without polling.
            Assert.Equal(mn + "," + qn + ",20261213120000,a21026,12.5,N", Wait.For(() => Packets.FindLine(folder, mn + "," + qn + ",20261213120000,a21026"), 10));
            Assert.Equal(mn + "," + qn + ",20261213120000,a21002,30.1,N", Packets.FindLine(folder, mn + "," + qn + ",20261213120000,a21002"));
        }

        [Fact]
        public void FrameWithWrongCrcGetsNoAnswerAndStoresNothing()
        {
            string mn = Packets.NewMn("CRC"), qn = Packets.NewQn();
            string frame = PackageTool.PackDatagramOfPacket(Packets.Data2011(mn, qn, 5));
            // A frame ends with 4 CRC characters and then CRLF, so the CRC starts 6 characters
            // from the end.
            string crc = frame.Substring(frame.Length - 6, 4);
            using (Peer device = new Peer(Packets.Config.EquipServer.Port))
            {
                // Swapping in 0000, or FFFF when the CRC already is 0000, makes sure the sent CRC
                // is wrong.
                device.SendRaw(frame.Replace(crc + "\r\n", (crc == "0000" ? "FFFF" : "0000") + "\r\n"));

                // Waits two CacheTimeout periods plus 2 seconds before accepting that no frame
                // with this QN came back.
                Assert.Null(device.WaitFor(2 * Packets.Config.StoreConfig.CacheTimeout + 2, "QN=" + qn));
            }
            // Searches the whole Data tree, so no store folder of any ST and CN may hold the MN.
            Assert.Null(Packets.FindLine(Path.Combine(Packets.Base, "Data"), mn));
        }

        [Fact]
        public void ReceivedFramesAreLoggedPerMnAndServer()
        {
            string mn = Packets.NewMn("RAW"), qn = Packets.NewQn();
            using (Peer device = new Peer(Packets.Config.EquipServer.Port))
            {
                device.Send(Packets.Data2011(mn, qn, 4));

                // PackageCache saves every 60 seconds.
                string folder = Path.Combine(Packets.Base, Packets.Config.LogInfos.PackageSavePath, mn + "_Equip");
                // The 75-second poll covers a full 60-second save interval with some margin.
                Assert.NotNull(Wait.For(() => Packets.FindLine(folder, "QN=" + qn + ";ST=22;CN=2011"), 75));
            }
        }

        [Fact]
        public void ClientRequestReachesTheDeviceAndItsAnswersReachTheClient()
        {
            string mn = Packets.NewMn("REQ"), qn = Packets.NewQn();
            using (Peer device = RegisteredDevice(mn))
            using (Peer client = new Peer(Packets.Config.ClientServer.Port))
            {
                // No PW in the request: the device's own, from its registration, fills {PW}.
                client.Send("QN=" + qn + ";ST=32;CN=1011;MN=" + mn + ";Flag=5;CP=&&PolId=a21026&&");

                // The request goes out with the device's PW and the request's own Flag. The whole
                // frame, CRC included, must match.
                Assert.Equal(PackageTool.PackDatagramOfPacket("QN=" + qn + ";ST=32;CN=1011;PW=123456;MN=" + mn + ";Flag=5;CP=&&PolId=a21026&&"),
                    device.WaitFor(10, "QN=" + qn) + "\r\n");

                // The device answers twice under the same QN, first with CN=9011 and then with
                // CN=9012. Each answer must reach the client with its QnRtn or ExeRtn data area
                // intact.
                device.Send("QN=" + qn + ";ST=91;CN=9011;PW=123456;MN=" + mn + ";Flag=4;CP=&&QnRtn=1&&");
                Assert.NotNull(client.WaitFor(10, "QN=" + qn, "CN=9011", "QnRtn=1&&"));
                device.Send("QN=" + qn + ";ST=91;CN=9012;PW=123456;MN=" + mn + ";Flag=4;CP=&&ExeRtn=1&&");
                Assert.NotNull(client.WaitFor(10, "QN=" + qn, "CN=9012", "ExeRtn=1&&"));
            }
        }

        [Fact]
        public void RequestReachesADeviceThatLinkedAgainBeforeItsOldLinkClosed()
        {
            string mn = Packets.NewMn("RLK"), qn = Packets.NewQn();
            // The first link is not in a using block, so the test can close it by hand after the
            // same MN has registered again on a second link.
            Peer old = RegisteredDevice(mn);
            using (Peer device = RegisteredDevice(mn))
            using (Peer client = new Peer(Packets.Config.ClientServer.Port))
            {
                old.Dispose();
                // Gives the server a second to see the old link close before the request arrives.
                // The request must then go to the newer link.
                Thread.Sleep(1000);
                client.Send("QN=" + qn + ";ST=32;CN=1011;PW=123456;MN=" + mn + ";Flag=5;CP=&&PolId=a21026&&");

                Assert.NotNull(device.WaitFor(10, "QN=" + qn, "CN=1011"));
            }
        }

        [Fact]
        public void RequestForAPollutantTheDeviceNeverReportedIsAnswered101()
        {
            string mn = Packets.NewMn("POL"), qn = Packets.NewQn();
            using (Peer device = RegisteredDevice(mn))
            using (Peer client = new Peer(Packets.Config.ClientServer.Port))
            {
                // w01018 is not among the pollutants that Data2011 reported, which are a21026 and
                // a21002.
                client.Send("QN=" + qn + ";ST=32;CN=1011;PW=123456;MN=" + mn + ";Flag=5;CP=&&PolId=w01018&&");

                // The server answers the client itself, with CN=9011 and QnRtn=101.
                Assert.NotNull(client.WaitFor(10, "QN=" + qn, "CN=9011", "QnRtn=101&&"));
                // After a full Overtime, the device must still hold no frame with this QN, so the
                // request was not forwarded, not even as a resend.
                Thread.Sleep(Overtime * 1000);
                Assert.DoesNotContain(device.Frames, f => f.Contains("QN=" + qn));
            }
        }

        [Fact]
        public void RequestForAnUnlinkedMnIsResentResendCountTimesThenDropped()
        {
            string early = Packets.NewMn("LNK"), late = Packets.NewMn("LNK");
            string earlyQn = Packets.NewQn(), lateQn = Packets.NewQn();
            using (Peer client = new Peer(Packets.Config.ClientServer.Port))
            {
                // Both requests go out while neither MN has a device link.
                client.Send("QN=" + earlyQn + ";ST=32;CN=1011;PW=123456;MN=" + early + ";Flag=5;CP=&&PolId=a21026&&");
                client.Send("QN=" + lateQn + ";ST=32;CN=1011;PW=123456;MN=" + late + ";Flag=5;CP=&&PolId=a21026&&");
                Thread.Sleep(500);

                // Linked after the first try: a resend reaches it.
                using (Peer device = RegisteredDevice(early))
                {
                    // The early MN links about half a second after its request. The wait of 2 *
                    // Overtime + 2 seconds leaves room for a resend to arrive.
                    Assert.NotNull(device.WaitFor(2 * Overtime + 2, "QN=" + earlyQn, "CN=1011"));
                }

                // Linked after ResendCount resends: the request was dropped, and the server still serves.
                Thread.Sleep((Packets.Config.ResendCount + 2) * Overtime * 1000);
                using (Peer device = RegisteredDevice(late))
                {
                    // Registering the late MN must bring back no frame with its QN. A successful
                    // RegisteredDevice call also shows the server still answers devices.
                    Assert.Null(device.WaitFor(2 * Overtime + 1, "QN=" + lateQn));
                }
            }
        }

        [Fact]
        public void FrameOnTheTransmitPortIsStoredLikeADevicesData()
        {
            string mn = Packets.NewMn("TRP"), qn = Packets.NewQn();
            using (Peer relay = new Peer(Packets.Config.TransmitServer.Port))
            {
                // Sent on the transmit port rather than the equip port. It is a CN=2051 packet
                // carrying Cou, Min, Avg, Max and Flag for one pollutant.
                relay.Send("QN=" + qn + ";ST=22;CN=2051;PW=123456;MN=" + mn + ";Flag=4;CP=&&DataTime=20261213120000;a21026-Cou=1.5,a21026-Min=1.1,a21026-Avg=1.2,a21026-Max=1.3,a21026-Flag=N&&");

                // The stored line holds the values in the order Cou, Min, Avg, Max, Flag, whatever
                // their order in the packet.
                Assert.Equal(mn + "," + qn + ",20261213120000,a21026,1.5,1.1,1.2,1.3,N",
                    Wait.For(() => Packets.FindLine(Path.Combine(Packets.Base, "Data", "22_2051"), mn), 10));
            }
        }

        [Fact]
        public void ParameterValuesAreStoredAsOneRecordEach()
        {
            string mn = Packets.NewMn("PAR"), qn = Packets.NewQn();
            using (Peer device = new Peer(Packets.Config.EquipServer.Port))
            {
                // The data area adds a second group, a21026-i12001-Info=7, after the pollutant's
                // own values.
                device.Send("QN=" + qn + ";ST=22;CN=2051;PW=123456;MN=" + mn + ";Flag=4;CP=&&DataTime=20261213120000;a21026-Cou=1.5,a21026-Min=1.1,a21026-Avg=1.2,a21026-Max=1.3,a21026-Flag=N;a21026-i12001-Info=7&&");

                string folder = Path.Combine(Packets.Base, "Data", "22_2051");
                // Waits for the pollutant record first, so that the parameter check below runs
                // after the packet was stored.
                Assert.NotNull(Wait.For(() => Packets.FindLine(folder, mn + "," + qn + ",20261213120000,a21026,"), 10));
                // The packet's own fields first, then the value in each field the data area does not fill.
                Assert.Equal(new[] { mn + "," + qn + ",20261213120000,i12001,7,7,7,7,4" }, Packets.FindLines(folder, mn + "," + qn + ",20261213120000,i12001"));
            }
        }

        [Fact]
        public void ServerOnAPortInUseReportsThatItDidNotStart()
        {
            // Holds port 19235 on all addresses, so the server below cannot bind it.
            TcpListener taken = new TcpListener(IPAddress.Any, 19235);
            taken.Start();
            try
            {
                // Start must let the SocketException escape instead of appearing to run.
                Assert.ThrowsAny<SocketException>(() => new EquipServer(19235, 1, 10).Start());
            }
            finally
            {
                // Frees the port even when the assertion fails.
                taken.Stop();
            }
        }

        [Fact]
        public void OperationAndExceptionLogsAreWrittenHourlyUnderLog()
        {
            // BaseDirectory ends in a separator, so the folder name is appended directly.
            string folder = Packets.Base + "Log";
            // The fixture cleared the folder, so these lines are this run's.
            string started = ServerFixture.StartedAt.ToString("yyyyMMddHH");
            // The startup line must appear in the operation log, and the matching line in the
            // exception log, for the start hour.
            Assert.NotNull(Wait.For(() => Packets.FindLine(folder, "Server启动完成", "OperationLogger" + started + ".log"), 8));
            Assert.NotNull(Packets.FindLine(folder, "异常日志启动成功", "ExceptionLogger" + started + ".log"));

            string qn = Packets.NewQn();
            using (Peer device = new Peer(Packets.Config.EquipServer.Port))
            {
                // A packet with CN=4999 must lead to an exception log line that holds its QN.
                device.Send("QN=" + qn + ";ST=22;CN=4999;PW=123456;MN=" + Packets.NewMn("LOG") + ";Flag=4;CP=&&&&");
                // The ten ? characters match any hour stamp, so the line is found even when it
                // lands in a later hour's file than the start.
                Assert.NotNull(Wait.For(() => Packets.FindLine(folder, "QN=" + qn, "ExceptionLogger??????????.log"), 8));
            }
        }
    }
}
