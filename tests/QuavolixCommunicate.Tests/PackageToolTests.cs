/*
 * Checks PackageTool's framing on strings and ByteBuffers. PackDatagramOfPacket wraps a data
 * string into a frame. GetPacketsFromDatagram cuts complete frames out of a ByteBuffer, removes
 * what it read and returns each frame's data followed by the frame itself. It also hands the raw
 * input back through its out parameter. A head without its tail stays in the buffer for the next
 * read. GetPackets takes data from a list of text entries.
 */
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Component.Protocol;
using Xunit;

namespace Quavolix.Communicate.Tests
{
    /// <summary>
    /// The frame rules every server and forwarder rests on: ## + 4-digit length + data + CRC + CRLF.
    /// </summary>
    public class PackageToolTests
    {
        /// <summary>
        /// This string is 101 characters long, which gives the length field 0101 in the expected
        /// frame.
        /// </summary>
        private const string Data = "QN=20160801085857223;ST=32;CN=1062;PW=100000;MN=010000A8900016F000169DC0;Flag=5;CP=&&RtdInterval=30&&";

        private static ByteBuffer BufferOf(string text)
        {
            ByteBuffer buffer = new ByteBuffer(4096);
            buffer.Append(text);
            return buffer;
        }

        [Fact]
        public void PackedFrameIsCutBackOutAsDataAndFrame()
        {
            string frame = PackageTool.PackDatagramOfPacket(Data);
            // The protocol's own example frame.
            Assert.Equal("##0101" + Data + "1C80\r\n", frame);

            // Junk before two frames: the junk must not stop the frames behind it from being read.
            ByteBuffer buffer = BufferOf("junk" + frame + frame);
            StringBuffer original;
            StringBuffer packets = PackageTool.GetPacketsFromDatagram(buffer, out original);

            // Each frame yields two entries, its data and then the whole frame, so two frames give
            // four.
            Assert.Equal(new[] { Data, frame, Data, frame }, new[] { packets[0], packets[1], packets[2], packets[3] });
            Assert.Equal(4, packets.Count);
            Assert.Equal(0, buffer.Length);
            // The junk goes out in the raw input together with the frame that follows it.
            Assert.Equal("junk" + frame, original[0]);
        }

        [Fact]
        public void FrameWithWrongCrcIsConsumedButNotReturned()
        {
            // The correct CRC for Data is 1C80, so 1C81 is wrong by one.
            string frame = PackageTool.PackDatagramOfPacket(Data).Replace("1C80\r\n", "1C81\r\n");
            ByteBuffer buffer = BufferOf(frame);
            StringBuffer original;

            // The frame is removed from the buffer and shows up in the raw input, but yields no
            // packet.
            Assert.Equal(0, PackageTool.GetPacketsFromDatagram(buffer, out original).Count);
            Assert.Equal(0, buffer.Length);
            Assert.Equal(frame, original[0]);
        }

        [Fact]
        public void EntryWithoutAFrameIsSkippedAndTheFramesAfterItAreRead()
        {
            StringBuffer entries = new StringBuffer(4);
            entries.Push("junk");
            entries.Push(PackageTool.PackDatagramOfPacket(Data));

            // Unlike GetPacketsFromDatagram, this returns only the data of each frame, one entry
            // per frame.
            StringBuffer packets = PackageTool.GetPackets(entries);
            Assert.Equal(1, packets.Count);
            Assert.Equal(Data, packets[0]);
        }

        [Fact]
        public void HeadWithoutTailWaitsForTheNextRead()
        {
            string frame = PackageTool.PackDatagramOfPacket(Data);
            // 40 characters hold the head and length but not the CRC or CRLF.
            ByteBuffer buffer = BufferOf(frame.Substring(0, 40));
            StringBuffer original;

            Assert.Equal(0, PackageTool.GetPacketsFromDatagram(buffer, out original).Count);
            // The partial frame stays in the buffer untouched, all 40 bytes.
            Assert.Equal(40, buffer.Length);

            // Once the rest arrives, the buffered head and the new tail are read as one frame.
            buffer.Append(frame.Substring(40));
            StringBuffer packets = PackageTool.GetPacketsFromDatagram(buffer, out original);
            Assert.Equal(Data, packets[0]);
            Assert.Equal(frame, packets[1]);
        }
    }
}
