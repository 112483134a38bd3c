/*
 * Each test listens at forwarding targets with its own listeners, uploads a device packet through
 * a Peer on the equipment server port, then checks what those listeners receive and what the
 * forwarder leaves in Redis or in files. BuTarget and OtherTarget are chosen once from the
 * Transmit config by comparing each enabled target with the BuIP app setting. Many checks poll:
 * Wait.For and WaitFor are given a limit in seconds, and the limits are longer than the scan and
 * link-check periods. xUnit runs tests in the same collection one after another, and several of
 * these tests listen on the same target ports.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Component.Redis;
using Quavolix.Communicate.Component.Transmit;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Config.Entity;
using Xunit;

namespace Quavolix.Communicate.Tests
{
    /// <summary>
    /// Forwarding upstream: device packets to every Transmit.xml target through Redis (db 6, db 1, db 2) or files,
    /// with the test's own listeners as the targets. The scanners look for new targets every 30 seconds.
    /// </summary>
    [Collection("server")]
    public class TransmitTests
    {
        private static readonly string BuIP = ConfigurationManager.AppSettings["BuIP"];
        /// <summary>
        /// First throws if no enabled target matches BuIP, and the throw fails the static
        /// initialiser of the whole class. OtherTarget likewise needs at least one enabled target
        /// with a different IP.
        /// </summary>
        private static readonly TransmitAddress BuTarget = ConfigManager.GetTransmitConfig().TransmitAddresesList.First(a => a.UseEnable && a.TransmitAimIP == BuIP);
        private static readonly TransmitAddress OtherTarget = ConfigManager.GetTransmitConfig().TransmitAddresesList.First(a => a.UseEnable && a.TransmitAimIP != BuIP);

        private static Target Listen(TransmitAddress address)
        {
            // The port is kept in config as a string, so a non-numeric value makes int.Parse throw
            // before any listener opens.
            return Target.At(address.TransmitAimIP, int.Parse(address.TransmitAimPort));
        }

        private static string Address(TransmitAddress address)
        {
            return address.TransmitAimIP + ":" + address.TransmitAimPort;
        }

        private static string QnOf(string frame)
        {
            // Takes the text between "QN=" and the next ";", so "QN=abc;ST=91" gives "abc". If
            // there is no match it gives an empty string.
            return Regex.Match(frame, "QN=([^;]*);").Groups[1].Value;
        }

        private static void Upload(string mn, string qn)
        {
            // The device connection is disposed once the reply arrives, so each upload uses a
            // fresh link.
            using (Peer device = new Peer(Packets.Config.EquipServer.Port))
            {
                device.Send(Packets.Data2011(mn, qn, 5));
                Assert.NotNull(device.WaitFor(10, "CN=9014"));
            }
        }

        [Fact]
        public void DeviceDataReachesEveryTargetAndWaitsInDb1ForTheBuIPAnswer()
        {
            Target bu = Listen(BuTarget), other = Listen(OtherTarget);
            string mn = Packets.NewMn("FWD"), qn = Packets.NewQn();
            Upload(mn, qn);

            // Not BuIP: the device's own QN, sent once and stored in db 2 at once.
            Assert.Contains("QN=" + qn + ";", other.WaitFor(45, "MN=" + mn));
            // db 2 holds a hash keyed by the MN. Here any of its values must begin with the other
            // target's address and the MN.
            Assert.Contains(CSRedisHelper.Instance(2).HGetAll(mn).Values, v => v.StartsWith(Address(OtherTarget) + ">" + mn + ">"));

            // BuIP: a fresh QN, kept in db 1 under it and sent again until the target answers it.
            string guid = QnOf(bu.WaitFor(45, "MN=" + mn));
            // The BuIP target must get a QN different from the device's one. That QN is the key
            // used in db 1 and in the answer.
            Assert.NotEqual(qn, guid);
            // Passes once the BuIP listener has seen the fresh QN at least twice within 10
            // seconds.
            Assert.NotNull(Wait.For(() => bu.Frames.Count(f => f.Contains("QN=" + guid)) > 1 ? "resent" : null, 10));
            string waiting = CSRedisHelper.Instance(1).Get(guid);
            // The waiting value is the address and MN prefix followed by the packed frame, which
            // starts with "##".
            Assert.StartsWith(Address(BuTarget) + ">" + mn + ">##", waiting);

            bu.Answer("QN=" + guid + ";ST=91;CN=9014;PW=123456;MN=" + mn + ";Flag=4;CP=&&&&");
            Assert.NotNull(Wait.For(() => CSRedisHelper.Instance(1).Get(guid) == null ? "answered" : null, 10));
            // After the answer, the db 1 entry is gone and the same value sits in the db 2 hash
            // for the MN, under the fresh QN as field.
            Assert.Equal(waiting, CSRedisHelper.Instance(2).HGet(mn, guid));
            // The non-BuIP target must get the packet exactly once, even after the BuIP resends.
            Assert.Single(other.Frames, f => f.Contains("MN=" + mn));
        }

        [Fact]
        public void TransmitFileTargetsReceiveTheirMnsPackets()
        {
            // The listener opens before the upload so the forwarder finds it up when it scans.
            Target listed = Target.At("127.0.0.3", 19222);
            string qn = Packets.NewQn();
            Upload(ServerFixture.ListedMn, qn);

            Assert.NotNull(listed.WaitFor(45, "QN=" + qn + ";", "MN=" + ServerFixture.ListedMn));
        }

        [Fact]
        public void PacketForATargetThatIsDownIsSentOnceItIsUp()
        {
            string qn = Packets.NewQn();
            Upload(ServerFixture.DownMn, qn);

            // The scanner finds the new target within 30 s and cannot link; the packet waits in db 6.
            Thread.Sleep(35000);
            Target late = Target.At("127.0.0.3", 19224);
            Assert.NotNull(late.WaitFor(10, "QN=" + qn + ";", "MN=" + ServerFixture.DownMn));
        }

        [Fact]
        public void ForwarderLinksAgainAfterTheTargetClosedItsLink()
        {
            Target other = Listen(OtherTarget);
            string mn = Packets.NewMn("DRP"), first = Packets.NewQn(), second = Packets.NewQn();
            Upload(mn, first);
            Assert.NotNull(other.WaitFor(45, "QN=" + first + ";"));

            // Drop closes the link from the target side. The one-second pause lets the forwarder
            // see the close before the second upload.
            other.Drop();
            Thread.Sleep(1000);
            Upload(mn, second);
            Assert.NotNull(other.WaitFor(45, "QN=" + second + ";"));
        }

        [Fact]
        public void MalformedWaitingEntryIsDroppedAndTheOthersAreStillSent()
        {
            Target other = Listen(OtherTarget);
            // db 6 hashes are keyed "ip-port", with a dash rather than the colon used in stored
            // values. A random field name avoids clashes with real entries.
            string hash = OtherTarget.TransmitAimIP + "-" + OtherTarget.TransmitAimPort, bad = Guid.NewGuid().ToString();
            // "no parts" has none of the ">" separators a stored value needs.
            CSRedisHelper.Instance(6).HSet(hash, bad, "no parts");
            string mn = Packets.NewMn("BAD"), qn = Packets.NewQn();
            Upload(mn, qn);

            Assert.NotNull(other.WaitFor(45, "QN=" + qn + ";"));
            // The bad entry is removed after the good packet has gone out.
            Assert.Null(CSRedisHelper.Instance(6).HGet(hash, bad));
        }

        [Fact]
        public void IPv6TargetIsCheckedLikeAnIPv4One()
        {
            TcpListener listener = new TcpListener(IPAddress.IPv6Loopback, 19225);
            listener.Start();
            try
            {
                IPEndPoint target = new IPEndPoint(IPAddress.IPv6Loopback, 19225);
                // IPEndPoint.ToString gives "[::1]:19225" for this endpoint, and the Links lookup
                // uses that same key.
                TansmitClientLinkManger.RegistIPEndPoint(target);

                // The link check runs every 10 seconds.
                Assert.NotNull(Wait.For(() => TansmitClientLinkManger.Links[target.ToString()] ? "up" : null, 25));
            }
            finally
            {
                // Stopping in finally frees port 19225 even when the assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void WaitSendFilesAreSentAndBuIPFilesWaitInWaitRespForTheirAnswer()
        {
            Target bu = Listen(BuTarget), other = Listen(OtherTarget);
            string mn = Packets.NewMn("TXT"), buQn = Guid.NewGuid().ToString(), otherQn = Packets.NewQn();
            string redis = Packets.Base + "Redis";

            // As TransmitManger writes them when Redis is down.
            RedisLog.WriteRedis(Address(BuTarget) + ">" + mn + ">" + PackageTool.PackDatagramOfPacket(Packets.Data2011(mn, buQn, 4)), BuTarget.TransmitAimIP, BuTarget.TransmitAimPort, buQn);
            // The arguments are the stored line, the target IP, the target port, and the QN that
            // names the log file.
            RedisLog.WriteRedis(Address(OtherTarget) + ">" + mn + ">" + PackageTool.PackDatagramOfPacket(Packets.Data2011(mn, otherQn, 4)), OtherTarget.TransmitAimIP, OtherTarget.TransmitAimPort, otherQn);

            Assert.NotNull(other.WaitFor(45, "QN=" + otherQn + ";"));
            // After sending, a file moves to SendOver under an "ip-port" folder and is named by
            // its QN.
            string otherOver = Path.Combine(redis, "SendOver", OtherTarget.TransmitAimIP + "-" + OtherTarget.TransmitAimPort, otherQn + ".log");
            Assert.NotNull(Wait.For(() => File.Exists(otherOver) ? otherOver : null, 5));

            Assert.NotNull(bu.WaitFor(45, "QN=" + buQn + ";"));
            Assert.NotNull(Wait.For(() => bu.Frames.Count(f => f.Contains("QN=" + buQn)) > 1 ? "resent" : null, 10));
            // Only the BuIP file waits in WaitResp, until its QN is answered.
            string waiting = Path.Combine(redis, "WaitResp", buQn + ".log");
            Assert.True(File.Exists(waiting));

            bu.Answer("QN=" + buQn + ";ST=91;CN=9014;PW=123456;MN=" + mn + ";Flag=4;CP=&&&&");
            Assert.NotNull(Wait.For(() => File.Exists(waiting) ? null : "answered", 10));
            Assert.True(File.Exists(Path.Combine(redis, "SendOver", BuTarget.TransmitAimIP + "-" + BuTarget.TransmitAimPort, buQn + ".log")));
            // No WaitSend file for this MN may remain in any subfolder.
            Assert.Empty(Directory.GetFiles(Path.Combine(redis, "WaitSend"), "*" + mn + "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void QueueFilesLeftInTheCachePathAreSentAfterTheNextStart()
        {
            Target target = Target.At("127.0.0.1", 19223);
            string mn = Packets.NewMn("CCH"), qn = Packets.NewQn();
            string folder = Packets.Base + ConfigManager.GetTransmitConfig().CachePath;
            // Queue file names follow "ip_port_mn_guid.txt". The GUID keeps each run's file
            // unique.
            string file = Path.Combine(folder, "127.0.0.1_19223_" + mn + "_" + Guid.NewGuid() + ".txt");
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, PackageTool.PackDatagramOfPacket(Packets.Data2011(mn, qn, 4)));

            // The link check marks the target up within 10 s; the queue looks again every 30 s.
            new TransmitManger();

            // 50 seconds covers a 10-second link check plus a full 30-second queue pass.
            Assert.NotNull(target.WaitFor(50, "QN=" + qn + ";", "MN=" + mn));
            // The queue file is deleted once it has been sent.
            Assert.NotNull(Wait.For(() => File.Exists(file) ? null : "sent", 5));
        }
    }
}
