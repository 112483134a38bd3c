/*
 * Parses and builds the semicolon-and-equals text packets that carry MN, QN, CN and data values.
 * ParsSessionFromPacket splits an incoming packet into key/value pairs, files them into the
 * session's PolValues and ParValues tables and copies the header fields, including the bits of
 * Flag, onto the session. PackPacketFromSession goes the other way. It picks a command template
 * from the shared command configuration by the session's source and CN, and fills each {name}
 * placeholder from the session's values or from the Dgi record that DgiManager returns for the
 * session's MN. Notice and NoticeLossPoll format fixed reply packets.
 */
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Component.DGI;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Session;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Config.Entity;
using Quavolix.Communicate.Core.Interface;
using System;
using System.Collections.Generic;

namespace Quavolix.Communicate.Component.Protocol
{
    public class ProtocolTool
    {
        #region 符号常量
        /// <summary>
        /// Splits a key such as "a01-Rtd" into its head "a01" and parameter "Rtd"; keys are split
        /// only when the dash comes after the first character.
        /// </summary>
        public const char DataItem_Separator = '-';
        public const string Paramter_Suffix = "-Info";
        /// <summary>
        /// The packet is cut on all four at once, so
        /// "CP=&amp;&amp;a01-Rtd=1.2,a01-Flag=N&amp;&amp;" becomes "CP", "", "a01-Rtd", "1.2",
        /// "a01-Flag", "N", "" and the pieces are then read as alternating keys and values.
        /// </summary>
        public readonly static string[] DataSection_Separator = {";", ",", "=", @"&&" };
        public readonly static string[] DataSection_log = { "//" };
        //已知参数属性名，程序需要使用这些参数
        public const string QN = "QN";
        public const string MN = "MN";
        public const string CN = "CN";
        public const string ST = "ST";
        public const string PW = "PW";
        public const string PNO = "PNO";
        public const string PNUM = "PNUM";
        public const string QnRtn = "QnRtn";
        public const string ExeRtn = "ExeRtn";

        public const string Flag = "Flag";
        public const string FlagV = "FlagV";

        public const string Log = "Log";

        //响应报文中表示加载成功与否
        public const string Notice_Lose = "L";
        public const string Notice_Failure = "F";
        public const string Notice_Success = "1";
        public const string Notice_LossPoll = "LP";
        #endregion

        /// <summary>
        /// 会话配置
        /// </summary>
        public static CommandConfig _Command = ConfigManager.GetCommandConfig();

        #region 获取会话

        /// <summary>
        /// 从报文获取会话唯一标识
        /// </summary>
        /// <param name="packet">报文</param>
        public static string GetPacketIdentity(string packet)
        {//当前方法在无数据或出错时都返回空            
            if (packet == string.Empty || packet == "")
                return string.Empty;

           // Returns the text between the first "MN=" and the next ";", so "QN=7;MN=ab12;CN=2011"
           // gives "ab12".
           int index= packet.IndexOf("MN=");
           if (index == -1)
               return string.Empty;
           index += 3;

           // With no ";" after "MN=", IndexOf gives -1 and the length turns negative, while "MN=;"
           // gives length 0; both fall through to the empty result.
           int length= packet.IndexOf(";",index)-index;
           if (length > 0)
           {
               return packet.Substring(index,length);
           }  

            return string.Empty;

        }

        
        /// <summary>
        /// 将报文解析到会话中，当前会话用SessionSource方法检测
        /// </summary>
        public static ISession ParsSessionFromPacket(string packet)
        {
            // Builds a new session from one packet; the loop below reads the split pieces two at a
            // time as key and value, so the key/value order of the packet must survive the split.
            Session.Session session = new Session.Session();
            List<string> ls = new List<string>();

            // The i11001-Info value may hold separator characters, so it is cut out whole before
            // splitting, from the key up to and including the next "//" found at least 15
            // characters past the start of the key; a key at position 0 is not cut out.
            string i_index = "i11001-Info";
            int iindex = packet.IndexOf(i_index);
            int len = (iindex > 0 && iindex + 15 <= packet.Length) ? packet.IndexOf("//", iindex + 15) : -1;
            if (iindex > 0 && len >= 0)
            {
                // len points at the "//", so adding 2 keeps both slashes in i_str.
                string i_str =packet.Substring(iindex,len-iindex+2);

                // Removes the block together with the ";" in front of it, so the rest of the
                // packet splits into clean pairs.
                packet = packet.Replace(";" + i_str, "");
                
                // Both lines echo the cut block and the remaining packet to the console.
                Console.WriteLine(i_str);
                Console.WriteLine(packet);

                var tmpsection = packet.Split(DataSection_Separator, StringSplitOptions.None);
                ls.AddRange(tmpsection);

                if (iindex>0)
                {
                    // Inserting twice at Count-1 puts the key and then its value just before the
                    // last piece, which is usually the empty string left by a trailing "&&", so
                    // the pairs stay aligned.
                    ls.Insert(ls.Count - 1, i_index);
                    // Skips the 12 characters of "i11001-Info=" so the value keeps everything up
                    // to and including the closing "//" unsplit.
                    ls.Insert(ls.Count - 1, i_str.Substring(12));
                } 
            }
            else
            {
                var tmpsection = packet.Split(DataSection_Separator, StringSplitOptions.None);
                ls.AddRange(tmpsection);
            }
            
            var datasection = ls.ToArray();

            string head = string.Empty;
            string item = string.Empty;
            string paramter = string.Empty;

            // Steps through key/value pairs; an odd piece left at the end, such as the empty
            // string after a closing "&&", has no value and ends the loop.
            for (int index = 0; index < datasection.Length; index += 2)
            {
                if (!(index + 1 < datasection.Length))
                    break;

                string pre = datasection[index];
                string next = datasection[index + 1];

                // Keys ending in "-Info" go to ParValues: "a01-i11001-Info" gives head "a01" and
                // item "i11001", while "i11001-Info" gives an empty head and item "i11001". Values
                // are appended, so a repeated key keeps every value in order.
                if (pre.EndsWith(Paramter_Suffix))
                {
                    var heads = pre.Split(DataItem_Separator);

                    if (heads.Length == 3)
                    {
                        head = heads[0];
                        item = heads[1];
                    }
                    else
                    {
                        head = string.Empty;
                        item = heads[0];
                    }
                    session.SessionData.ParValues[head][item].Add(next);
                }
                else if (pre.IndexOf(DataItem_Separator) > 0)
                {
                    var heads = pre.Split(DataItem_Separator);
                    head = heads[0];
                    paramter = heads[1];

                    session.SessionData.PolValues[head][paramter].Add(next);
                }
                else
                    session.SessionData.PolValues[string.Empty][pre].Add(next);
            }

            // Header fields take the first value filed under the empty head, so a repeated QN or
            // MN keeps its first occurrence, and a missing field becomes an empty string.
            session.QN = session.SessionData.PolValues[string.Empty][QN].Count > 0 ? session.SessionData.PolValues[string.Empty][QN][0] : string.Empty;
            session.MN = session.SessionData.PolValues[string.Empty][MN].Count > 0 ? session.SessionData.PolValues[string.Empty][MN][0] : string.Empty;
            session.ST = session.SessionData.PolValues[string.Empty][ST].Count > 0 ? session.SessionData.PolValues[string.Empty][ST][0] : string.Empty;
            session.CN = session.SessionData.PolValues[string.Empty][CN].Count > 0 ? session.SessionData.PolValues[string.Empty][CN][0] : string.Empty;
            int pno;
            int pnum;
            // PNO and PNUM become -1 when missing or not a whole number.
            session.PNO = session.SessionData.PolValues[string.Empty][PNO].Count > 0 && int.TryParse(session.SessionData.PolValues[string.Empty][PNO][0], out pno) ? pno : -1;
            session.PNUM = session.SessionData.PolValues[string.Empty][PNUM].Count > 0 && int.TryParse(session.SessionData.PolValues[string.Empty][PNUM][0], out pnum) ? pnum : -1;
            session.QnRtn = session.SessionData.PolValues[string.Empty][QnRtn].Count > 0 ? session.SessionData.PolValues[string.Empty][QnRtn][0] : string.Empty;
            session.ExeRtn = session.SessionData.PolValues[string.Empty][ExeRtn].Count > 0 ? session.SessionData.PolValues[string.Empty][ExeRtn][0] : string.Empty;

            session.PW = session.SessionData.PolValues[string.Empty][PW].Count > 0 ? session.SessionData.PolValues[string.Empty][PW][0] : string.Empty;

            //Flag为8位二进制，后两位表示远程S切协议报文是否需要二次验证和低电报警，前5位表示版本
            byte flagByte;
            // A missing Flag is read as "0", and a value that is not a number from 0 to 255 also
            // falls back to 0.
            if (!byte.TryParse(session.SessionData.PolValues[string.Empty][Flag].Count > 0 ? session.SessionData.PolValues[string.Empty][Flag][0] : "0", out flagByte))
                flagByte = 0;
            // Worked example: Flag=5 gives "00000101", so FlagA is true, FlagD is false and FlagV
            // is "000001" read in base 2, which is "1"; Flag=9 gives "00001001", so FlagA is true,
            // FlagD is false and FlagV is "2".
            string tmpflag = Convert.ToString(flagByte,2).PadLeft(8,'0');
            session.FlagA = tmpflag[tmpflag.Length-1] == '1';
            session.FlagD = tmpflag[tmpflag.Length-2] == '1';

            session.FlagV = Convert.ToInt16(tmpflag.Substring(0, tmpflag.Length - 2),2).ToString();
            // FlagV is also filed as a value so a template placeholder {FlagV} can be filled from
            // it.
            session.SessionData.PolValues[string.Empty][FlagV].Add(session.FlagV);

            // The key joins MN and QN, so MN "ab12" with QN "7" gives "ab127".
            session.SessionKey = session.MN + session.QN;

            return session;
        }

        #endregion


        #region 根据配置和会话转换数据

        /// <summary>
        /// 根据会话生成指定IP地址下的报文，可根据目标解析（广播和发布组合成一个app）
        /// </summary>
        /// <param name="session">当前会话</param>
        /// <param name="target">目标。默认。"system“从系统订阅报文</param>
        public static string PackPacketFromSession(ISession session, string target)
        {
            // May be null when nothing is stored for this MN; the Flag and PolId placeholders, and
            // a PW that the packet did not supply, throw in that case.
            Dgi dgi = DgiManager.GetDgi(session.MN);//从online获取

            // Whether this lookup throws or returns null for an unknown source or CN depends on
            // the CommandDict indexers.
            Command command = _Command.CommandDict[session.SessionSource][session.CN];
            if (command == null)//没有找到对应的命令
                return string.Empty;

            string tmpFormat = string.Empty;//命令模板

            // The target-side template is used only when the command's SessionTarget equals
            // target; any other target gets the source-side template, and a missing template
            // yields an empty packet.
            if (command.SessionTarget == target)
            {
                if (command.ToTargetCommandFormat != null)
                    tmpFormat = command.ToTargetCommandFormat;
                else
                    return string.Empty;
            }
            else
            {
                if (command.ToSourceCommandFormat != null)
                    tmpFormat = command.ToSourceCommandFormat;
                else
                    return string.Empty;            
            }

            //按照exp分析命令，并替换相应位置的会话数据
            //查询表达式

            string leftSeparator = "{";
            string rightSeparator = "}";

            // Each pass takes the first "{" and the first "}" in the remaining template and
            // replaces every copy of that placeholder; each branch either replaces it or throws,
            // and the loop ends once no "{" or no "}" is left.
            while (true)
            {

           
                int indexleftSeparator = 0;
                int indexrightSeparator = 0;
                string val = string.Empty;

                indexleftSeparator = tmpFormat.IndexOf(leftSeparator);
                indexrightSeparator = tmpFormat.IndexOf(rightSeparator);
                
                if (indexleftSeparator == -1 || indexrightSeparator == -1)
                    break;//已经没有需要替换的部分了

                try
                {
                    // A "}" that comes before the first "{" gives a negative length here, which is
                    // reported as a template error.
                    val = tmpFormat.Substring(indexleftSeparator + 1, indexrightSeparator - indexleftSeparator - 1);

                }
                catch (Exception)
                {
                    throw new Exception("命令配置SessionFormat错误");
                }


                // Order matters: Flag and PolId always come from the Dgi record, then any name
                // with a value under the packet's empty head, and only then PW from the Dgi
                // record, so a PW sent in the packet wins over the stored one.
                if (val == Flag)
                {
                    if (dgi == null)
                    {
                        throw new Exception("数采仪未上报过数据命令，系统没有数采的版本信息");
                    }
                    
                    // The Flag value is built as the version bits followed by the FlagD bit and
                    // then the FlagA bit, read in base 2. For example, version 1 with FlagD=0 and
                    // FlagA=1 gives "101", which is 5; version 2 gives "1001", which is 9.
                    int value = Convert.ToInt32(string.Format("{0}{1}{2}", Convert.ToString(int.Parse(dgi.Version), 2), session.FlagD?"1":"0", session.FlagA ? "1" : "0"), 2);
                    tmpFormat = tmpFormat.Replace(string.Format("{{{0}}}", val), value.ToString());
                }
                else if (val == "PolId")
                {
                    if (dgi == null)
                    {
                        throw new Exception("数采仪未上报过数据命令，系统没有数采的版本信息");
                    }

                    // The packet's PolId value is the key into the Dgi pollutant table; the
                    // placeholder becomes that entry's PolCode, and an empty code leaves the
                    // placeholder replaced by nothing and is logged.
                    string key = session.SessionData.PolValues[string.Empty][val][0];

                    tmpFormat = tmpFormat.Replace(string.Format("{{{0}}}", val), dgi.PollutantBase[key].PolCode);
                    if (string.IsNullOrEmpty(dgi.PollutantBase[key].PolCode))
                    {
                        ExceptionLogger.Write(string.Format("数采仪未上报污染物{0}。",key));
                    }
                    
                }
                else if (session.SessionData.PolValues[string.Empty].ContainsKey(val) && session.SessionData.PolValues[string.Empty][val].Count > 0)
                {
                    tmpFormat = tmpFormat.Replace(string.Format("{{{0}}}", val), session.SessionData.PolValues[string.Empty][val][0]);
                }
                else if (val == PW)
                {
                    if (dgi == null)
                    {
                        throw new Exception("数采仪未上报过数据命令，系统没有数采的PW信息");
                    }
                    tmpFormat = tmpFormat.Replace(string.Format("{{{0}}}", val), dgi.PW);
                }
                else
                    throw new Exception("命令配置SessionFormat与格式化参数session不匹配，报文或配置项目在" + val + "附近存在错误,原始报文：" + session.DatagramCurrent);

            }

            return tmpFormat;

        }

        #endregion


        /// <summary>
        /// 响应报文
        /// </summary>
        /// <param name="type">响应类型</param>
        /// <param name="mn">要响应报文的mn</param>
        /// <param name="qn">问题流水号</param>
        public static string Notice(string type,string mn,string qn)
        {
            // Puts type into QnRtn; with Notice_Success, mn "ab12" and qn "7" the result is
            // "QN=7;CN=Notice;MN=ab12;QnRtn=1".
            return string.Format("QN={0};CN=Notice;MN={1};QnRtn={2}", qn, mn, type);
        }

        public static string NoticeLossPoll(string mn, string qn)
        {
            // Only mn and qn vary; every other field is fixed text.
            return string.Format("ST=91;CN=9011;MN={0};Flag=4;CP=&&QN={1};QnRtn=101&&", mn, qn);
        }


    }
}
