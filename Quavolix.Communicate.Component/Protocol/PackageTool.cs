/*
 * Frames and unframes packets shaped as head, four-digit length, data, CRC, tail, using the
 * markers and sizes defined in Datagram. GetPacketsFromDatagram cuts complete frames off the front
 * of a shared byte buffer, leaves an unfinished frame in place for a later call, and returns
 * accepted data paired with its full frame. GetPackets parses every entry of a string buffer
 * without changing it. PackDatagramOfPacket builds a frame, and BuildCRC makes the four-hex-digit
 * checksum that both parsers compare.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Config.Entity;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Config;

namespace Quavolix.Communicate.Component.Protocol
{
    public class PackageTool
    {
        /// <summary>
        /// 从数据报文中获取数据包
        /// </summary>
        /// <param name="datagram">数据报文</param>
        /// <param name="originalPackages">原始数据包</param>
        public static StringBuffer GetPacketsFromDatagram(ByteBuffer datagram, out StringBuffer originalPackages)
        {
            // Receives the raw text of every span taken off datagram, whether it held a valid
            // frame or not, so callers can see exactly what was consumed.
            originalPackages = new StringBuffer(2);
            string crc = string.Empty;
            string packet = string.Empty;
            string cleardata = string.Empty;
            string clearDatagram = string.Empty;

            StringBuffer packets = new StringBuffer(32);//数据包集合

            int headindex = 0;
            int tailindex = 0;

            int packetLen = 0;

            // Locking the buffer itself blocks other code that locks the same ByteBuffer from
            // changing it while frames are cut from its front.
            lock (datagram)
            {
                while (true)
                {
                    // The buffer is read again as a string on every pass, because each consumed
                    // frame has been removed from its front, so the search always starts at index
                    // 0.
                    clearDatagram = datagram.ToString();
                    if (!(clearDatagram.Length > 0))
                    {
                        break;
                    }
                    headindex = 0;
                    tailindex = 0;
                    packetLen = 0;

                    headindex = clearDatagram.IndexOf(Datagram.Head, headindex);
                    // IndexOf returns -1 when no head exists, and -1 is below 0. With no head
                    // anywhere, nothing can start a frame, so the whole content is handed over and
                    // removed with Remove(0).
                    if (headindex < tailindex)
                    {
                        //原始数据包
                        originalPackages.Push(datagram.GetString(0, datagram.Length));
                        datagram.Remove(0);
                        break;
                    }
                    tailindex = clearDatagram.IndexOf(Datagram.Tail, headindex);
                    // A head without a tail means the frame is still arriving. The loop stops and
                    // those bytes, along with any text before the head, stay in datagram for the
                    // next call.
                    if (tailindex < headindex)
                    {
                        break;
                    }

                    // Int32.Parse throws on a non-numeric length field, and Substring throws when
                    // head and tail are too close together. Either way the catch drops everything
                    // through this tail, so one bad frame cannot stall the loop.
                    try
                    {
                        //获取包长度
                        packetLen = Int32.Parse(clearDatagram.Substring(headindex + Datagram.Head.Length, Datagram.PacketLength));
                        //获取数据
                        cleardata = clearDatagram.Substring(headindex + Datagram.Head.Length + Datagram.PacketLength, tailindex - headindex - Datagram.StrapLength);
                        //获取数据包
                        packet = clearDatagram.Substring(headindex, tailindex - headindex + Datagram.Tail.Length);
                        // The CRC is the CRCLength characters just before the tail. It is compared
                        // with BuildCRC over the data part only, not over the head or length
                        // field.
                        crc = clearDatagram.Substring(tailindex - Datagram.CRCLength, Datagram.CRCLength);
                        //检验报文是否正确
                        if ((Datagram.CheckCRC && crc == PackageTool.BuildCRC(cleardata)) || !Datagram.CheckCRC)
                        {
                            // Data and its full frame are pushed as a pair, so packets holds an
                            // even count, with each frame right after its data. A frame failing
                            // the check is dropped, but it is still consumed below.
                            packets.Push(cleardata);
                            packets.Push(packet);
                        }



                        // The span starts at index 0, so any stray text before the head is
                        // consumed along with the frame and reported as part of it.
                        string used = clearDatagram.Substring(0, tailindex + Datagram.Tail.Length);

                        // Remove works in bytes here, so the consumed characters are converted
                        // with UTF-8. For example, two Chinese characters plus ten ASCII
                        // characters are 12 chars but 16 bytes.
                        int byteCount = Encoding.UTF8.GetByteCount(used);


                        //原始数据包
                        originalPackages.Push(used);


                        datagram.Remove(0, byteCount);
                    }
                    catch (Exception ex)
                    {

                        // On any parse failure, the span through the tail is reported and removed
                        // and the error is logged. The loop then continues with what remains.
                        originalPackages.Push(datagram.GetString(0, tailindex + Datagram.Tail.Length));
                        datagram.Remove(0, tailindex + Datagram.Tail.Length);
                        ExceptionLogger.Write(string.Format("GetPacketsFromDatagram错误信息{0},StackTrace={1},TargetSite={2}", ex.Message, ex.StackTrace, ex.TargetSite));
                    }
                }
            }
            // Returns an empty buffer when no complete, valid frame was found. originalPackages is
            // still filled with whatever was consumed.
            return packets;
        }

        /// <summary>
        /// 将数据包数据整包
        /// </summary>
        /// <param name="packetData">数据包</param>
        /// <returns>报文</returns>
        public static string PackDatagramOfPacket(string packetData)
        {
            // Null or empty data gives null, not a frame.
            if (packetData == null || packetData.Length <= 0)
            {
                return null;
            }
            // The length field is the data's character count padded to four digits. "ABC" gives
            // Head + "0003" + "ABC" + its CRC + Tail. Counts above 9999 print more than four
            // digits.
            return Datagram.Head + packetData.Length.ToString("D4") + packetData + PackageTool.BuildCRC(packetData) + Datagram.Tail;
        }
        /// <summary>
        ///  从字符串中获取CRC码
        /// </summary>
        public static string BuildCRC(string strData)
        {
            // The register starts at 65535, with all bits set. For each character, the register
            // becomes the character XOR the old high byte. It is then shifted right eight times,
            // XORing 40961 in whenever the bit shifted out was 1.
            UInt16 CRCReg = 65535;
            UInt16 CurByte;

            int strlen = strData.Length;

            int I = 0;
            while (I < strlen)
            {
                byte highByte = (byte)(CRCReg >> 8);
                CRCReg = (UInt16)(strData[I] ^ highByte);
                I = I + 1;
                for (int J = 0; J < 8; J++)
                {
                    CurByte = (UInt16)(CRCReg & 1);
                    CRCReg = (UInt16)(CRCReg >> 1);
                    if (CurByte == 1) CRCReg = (UInt16)(CRCReg ^ 40961L);
                }
            }
            // Base-16 conversion gives lowercase hex without leading zeros, so the switch pads to
            // four digits. For a register of 0x1A, "1a" becomes "001a", and ToUpper makes it
            // "001A".
            string strCRC = Convert.ToString((int)CRCReg, 16);
            switch (strCRC.Length)
            {
                case 1:
                    strCRC = "000" + strCRC;
                    break;
                case 2:
                    strCRC = "00" + strCRC;
                    break;
                case 3:
                    strCRC = "0" + strCRC;
                    break;
                default:
                    break;
            }
            return strCRC.ToUpper();
        }

        /// <summary>
        /// Applies the same framing rules to each entry of a StringBuffer on its own and returns
        /// only the data of frames that pass the CRC check. datagram is never modified, so the same
        /// entries give the same result if parsed again.
        /// </summary>
        public static StringBuffer GetPackets(StringBuffer datagram)
        {
            string crc = string.Empty;
            string packet = string.Empty;
            string cleardata = string.Empty;
            string clearDatagram = string.Empty;

            StringBuffer packets = new StringBuffer(32);//数据包集合

            int headindex = 0;
            int tailindex = 0;

            int packetLen = 0;

            // The lock on the input buffer stops other code that locks it from changing entries
            // while they are being read.
            lock (datagram)
            {
                for (int i = 0; i < datagram.Count; i++)
                {
                    try
                    {
                        clearDatagram = datagram[i].ToString();
                        if (!(clearDatagram.Length > 0))
                        {
                            // An empty entry is skipped; the scan goes on with the next one.
                            continue;
                        }
                        headindex = 0;
                        tailindex = 0;
                        packetLen = 0;

                        headindex = clearDatagram.IndexOf(Datagram.Head, headindex);
                        if (headindex < tailindex)
                        {
                            // An entry with no head is skipped, not the whole scan.
                            continue;
                        }
                        tailindex = clearDatagram.IndexOf(Datagram.Tail, headindex);
                        if (tailindex < headindex)
                        {
                            // A head without a tail is skipped as incomplete. Unlike the
                            // byte-buffer parser, nothing is kept back for a later call.
                            continue;
                        }

                        //获取包长度
                        packetLen = Int32.Parse(clearDatagram.Substring(headindex + Datagram.Head.Length, Datagram.PacketLength));
                        //获取数据
                        cleardata = clearDatagram.Substring(headindex + Datagram.Head.Length + Datagram.PacketLength, tailindex - headindex - Datagram.StrapLength);
                        //获取数据包
                        packet = clearDatagram.Substring(headindex, tailindex - headindex + Datagram.Tail.Length);
                        crc = clearDatagram.Substring(tailindex - Datagram.CRCLength, Datagram.CRCLength);
                        //检验报文是否正确
                        if ((Datagram.CheckCRC && crc == PackageTool.BuildCRC(cleardata)) || !Datagram.CheckCRC)
                        {
                            packets.Push(cleardata);
                        }
                    }
                    catch (Exception dn)
                    {
                        // A malformed entry is logged under the GetPacketsFromDatagram label, and
                        // the loop moves on to the next entry.
                        ExceptionLogger.Write(string.Format("GetPacketsFromDatagram错误信息{0},StackTrace={1},TargetSite={2}", dn.Message, dn.StackTrace, dn.TargetSite));
                    }
                }
            }
            return packets;
        }
    }
}
