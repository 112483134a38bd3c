/*
 * Checks how ProtocolTool parses a packet into an ISession and packs a request back into a packet
 * from the shipped command templates. The template test first registers devices through
 * DgiManager.OnRecieveSession. Packing then takes PW and the Flag version from that registration
 * when the request does not supply them.
 */
using System;
using Quavolix.Communicate.Component.DGI;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Component.Server;
using Quavolix.Communicate.Config.Entity;
using Quavolix.Communicate.Core.Interface;
using Xunit;

namespace Quavolix.Communicate.Tests
{
    /// <summary>
    /// The parsing and packing rules the session engine rests on, with the shipped command.xml.
    /// </summary>
    public class ProtocolToolTests
    {
        [Fact]
        public void PacketIsParsedIntoPairsPollutantItemsAndFlagBits()
        {
            // The packet carries PNUM and PNO, and its data area has one plain field and one
            // pollutant group.
            ISession s = ProtocolTool.ParsSessionFromPacket("QN=20260101000000001;ST=22;CN=2061;PW=123456;MN=M1;Flag=7;PNUM=3;PNO=2;CP=&&DataTime=20260101000000;a21026-Avg=1.2,a21026-Flag=N&&");

            Assert.Equal(new[] { "20260101000000001", "M1", "22", "2061", "123456" }, new[] { s.QN, s.MN, s.ST, s.CN, s.PW });
            // SessionKey is the MN followed by the QN: "M1" plus "20260101000000001".
            Assert.Equal("M120260101000000001", s.SessionKey);
            Assert.Equal(new[] { 3, 2 }, new[] { s.PNUM, s.PNO });
            // Flag 7 = 000001 11: version 1, D and A set.
            Assert.True(s.FlagA);
            Assert.True(s.FlagD);
            Assert.Equal("1", s.FlagV);
            // PolValues is indexed by pollutant, then field, then a list of values. Fields without
            // a pollutant prefix, such as DataTime, go under the empty-string key.
            Assert.Equal("1.2", s.SessionData.PolValues["a21026"]["Avg"][0]);
            Assert.Equal("N", s.SessionData.PolValues["a21026"]["Flag"][0]);
            Assert.Equal("20260101000000", s.SessionData.PolValues[string.Empty]["DataTime"][0]);
        }

        [Fact]
        public void BadFlagAndMissingPacketNumbersFallBack()
        {
            // Flag is not a number, PNUM and PNO are missing, and there is no PW.
            ISession s = ProtocolTool.ParsSessionFromPacket("QN=1;ST=91;CN=9011;MN=M1;Flag=x;CP=&&QnRtn=1&&");

            // The fallbacks are A and D unset, version "0", and -1 for both packet numbers.
            Assert.False(s.FlagA);
            Assert.False(s.FlagD);
            Assert.Equal("0", s.FlagV);
            Assert.Equal(new[] { -1, -1 }, new[] { s.PNUM, s.PNO });
            Assert.Equal("1", s.QnRtn);
        }

        [Fact]
        public void TemplateIsFilledFromTheSessionThenFromTheRegisteredDevice()
        {
            string mn = Packets.NewMn("TPL");
            // Before any device with this MN has registered, packing a request that has no PW
            // throws.
            Assert.Throws<Exception>(() => ProtocolTool.PackPacketFromSession(Request("QN=1;ST=32;CN=1011;MN=" + mn + ";Flag=5;CP=&&PolId=a21026&&"), BaseServer.Equip));

            // Registers the device with PW 654321 and Flag 4, which is version 1 with neither D
            // nor A set.
            DgiManager.OnRecieveSession(ProtocolTool.ParsSessionFromPacket(Packets.Data2011(mn, "2", 4).Replace("PW=123456", "PW=654321")));

            // {PW} from the device when the request has none; {Flag} = device version, then the request's D and A bits.
            Assert.Equal("QN=3;ST=32;CN=1011;PW=654321;MN=" + mn + ";Flag=4;CP=&&PolId=a21026&&",
                ProtocolTool.PackPacketFromSession(Request("QN=3;ST=32;CN=1011;MN=" + mn + ";Flag=4;CP=&&PolId=a21026&&"), BaseServer.Equip));
            // The request's own PW, 111111, wins over the device's. Flag 5 is the device's version
            // 1 with the request's A bit: 000001 01.
            Assert.Equal("QN=4;ST=32;CN=1011;PW=111111;MN=" + mn + ";Flag=5;CP=&&PolId=a21026&&",
                ProtocolTool.PackPacketFromSession(Request("QN=4;ST=32;CN=1011;PW=111111;MN=" + mn + ";Flag=5;CP=&&PolId=a21026&&"), BaseServer.Equip));
            // A placeholder the session has no value for is a configuration error.
            Exception missing = Assert.Throws<Exception>(() => ProtocolTool.PackPacketFromSession(Request("QN=5;ST=32;CN=1012;MN=" + mn + ";Flag=5;CP=&&PolId=a21026&&"), BaseServer.Equip));
            Assert.Contains("SystemTime", missing.Message);
            // A version 2 device (Flag 9): its version bits are 10, so the request's A bit gives 1001.
            string mn2 = Packets.NewMn("TP2");
            DgiManager.OnRecieveSession(ProtocolTool.ParsSessionFromPacket(Packets.Data2011(mn2, "7", 9)));
            // The request's Flag 5 adds its A bit to version bits 10, giving 000010 01, which is
            // 9.
            Assert.Equal("QN=8;ST=32;CN=1011;PW=123456;MN=" + mn2 + ";Flag=9;CP=&&PolId=a21026&&",
                ProtocolTool.PackPacketFromSession(Request("QN=8;ST=32;CN=1011;MN=" + mn2 + ";Flag=5;CP=&&PolId=a21026&&"), BaseServer.Equip));
            // No template towards the source for a request.
            Assert.Equal(string.Empty, ProtocolTool.PackPacketFromSession(Request("QN=6;ST=32;CN=1011;MN=" + mn + ";Flag=5;CP=&&PolId=a21026&&"), BaseServer.Client));
        }

        [Fact]
        public void CommandWithoutADataFormatHasAnEmptyTemplate()
        {
            // A Command built with only a CN has no data format, so its template is empty.
            Assert.Empty(new Command { CN = "9013" }.GetDataTemplate());
        }

        /// <summary>
        /// Marks the parsed packet as coming from the client, which is how the packing above treats
        /// it as a request towards the device.
        /// </summary>
        private static ISession Request(string packet)
        {
            ISession session = ProtocolTool.ParsSessionFromPacket(packet);
            session.SessionSource = BaseServer.Client;
            return session;
        }
    }
}
