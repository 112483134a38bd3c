/*
 * Keeps forward targets per device in two parallel static dictionaries. Both map a device number
 * to ip:port keys, one to the TransmitInfo and one to the IPEndPoint that TransmitMangerComponent
 * reads to choose targets. Unexpired rules are loaded from TransmitFile.dat when the type
 * initializes. ExecCommand adds rules and then writes every unexpired rule back to the file. A
 * rule whose EndTime has passed is pruned by a timer, first after 5 seconds and then every 10
 * minutes, and also during each file write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Component.Log;

namespace Quavolix.Communicate.Component.TransmitComponent
{
    /// <summary>
    /// 转发链路
    /// </summary>
    public class TransmitList
    {
        /// <summary>
        /// Built from the current working directory, which need not be the application base
        /// directory that the cache files use.
        /// </summary>
        public static String _TransmitFile = Directory.GetCurrentDirectory() + "\\TransmitFile.dat";

        /// <summary>
        /// Outer key is the device number and inner key is ip:port. It must stay in step with
        /// TransmitMNDic_IPEndPoint, which uses the same keys.
        /// </summary>
        public static ConcurrentDictionary<String, ConcurrentDictionary<String, TransmitInfo>> TransmitMNDic;
        public static ConcurrentDictionary<String, ConcurrentDictionary<String, IPEndPoint>> TransmitMNDic_IPEndPoint;

        static Timer _TransmitTimer;
        /// <summary>
        /// Guards pruning and file writing. Adds lock TransmitMNDic instead.
        /// </summary>
        static object _lock;
        static TransmitList()
        {
            TransmitMNDic = new ConcurrentDictionary<string, ConcurrentDictionary<string, TransmitInfo>>();
            TransmitMNDic_IPEndPoint = new ConcurrentDictionary<string, ConcurrentDictionary<string, IPEndPoint>>();
            _lock = new object();
            // Loads saved rules before the timer exists, so the first prune sees them.
            ReadTransmitList();
            // First run after 5000 ms, then every 600000 ms, which is 10 minutes.
            _TransmitTimer = new Timer(TransmitTimerCallBack, null, 5000, 600000);
        }

        private static void TransmitTimerCallBack(object state)
        {
            lock (_lock)
            {
                // Expired rules are gathered in one pass and removed after the scan.
                List<TransmitInfo> list = new List<TransmitInfo>();
                foreach (ConcurrentDictionary<string, TransmitInfo> tlist in TransmitMNDic.Values)
                {
                    foreach (TransmitInfo _TransmitInfo in tlist.Values)
                    {
                        // An EndTime equal to the current time already counts as expired.
                        if (_TransmitInfo.EndTime <= DateTime.Now)
                        {
                            list.Add(_TransmitInfo);
                        }
                    }
                }

                // Only inner entries are removed. A device whose rules all expired keeps an empty
                // inner dictionary.
                for (int i = 0; i < list.Count; i++)
                {
                    RemoveTransmitInfo(list[i]);
                }
            }
        }

        /// <summary>
        /// 从文件读取转发链路
        /// </summary>
        private static void ReadTransmitList()
        {  
            //读取流开始
            if (!File.Exists(_TransmitFile))
            {
                return;
            }
            using (StreamReader reader = new StreamReader(_TransmitFile))
            {
                String str = reader.ReadLine();
                // Reading stops at end of file or at the first empty line, so lines after a blank
                // line are not loaded.
                while (!String.IsNullOrEmpty(str))
                {
                    // A line with fewer than five fields, or with a port or date that does not
                    // parse, throws out of the static constructor.
                    String[] tstr = str.Split(',');
                    TransmitInfo _TransmitInfo = new TransmitInfo();
                    _TransmitInfo.EquipMN = tstr[0];
                    _TransmitInfo.IP = tstr[1];
                    _TransmitInfo.Port = Int32.Parse(tstr[2]);
                    // Saved rules keep their stored start, while rules from ExecCommand get their
                    // creation time.
                    _TransmitInfo.StartTime = DateTime.Parse(tstr[3]);
                    _TransmitInfo.EndTime = DateTime.Parse(tstr[4]);
                    //过期的数据不添加
                    if (_TransmitInfo.EndTime > DateTime.Now)
                    {
                        AddTransmitInfo(_TransmitInfo);
                    }
                    str = reader.ReadLine();
                }
            }
            //读取流结束
        }

        /// <summary>
        /// 执行转发链路设置命令
        /// </summary>
        /// <param name="sessionObject"></param>
        public static void ExecCommand(ISession sessionObject)
        {
            try
            {

                TransmitInfo _TransmitInfo = new TransmitInfo();
                _TransmitInfo.EquipMN = sessionObject.MN;
                // A missing IP becomes empty text, which IPAddress.Parse in AddTransmitInfo
                // rejects, so the command ends in the log below.
                _TransmitInfo.IP = sessionObject.SessionData.PolValues[""]["IP"] == null ? string.Empty : sessionObject.SessionData.PolValues[""]["IP"].ToString();
                _TransmitInfo.Port = sessionObject.SessionData.PolValues[""]["Port"] == null ? 0 : Int32.Parse(sessionObject.SessionData.PolValues[""]["Port"].ToString());
                // The end time comes from End when ForwardCmd is absent and from EndTime when it
                // is present.
                if (sessionObject.SessionData.PolValues[""]["ForwardCmd"] == null)
                {
                    _TransmitInfo.EndTime = DateTime.Parse(sessionObject.SessionData.PolValues[""]["End"].ToString());
                }
                else
                {
                    _TransmitInfo.EndTime = DateTime.Parse(sessionObject.SessionData.PolValues[""]["EndTime"].ToString());
                }
                // Must parse as an integer, or the whole command is abandoned before anything is
                // stored.
                Int32 KeepForward = Int32.Parse(sessionObject.SessionData.PolValues[""]["KeepForward"].ToString());

                
                // A rule for the same device and ip:port replaces the earlier one.
                AddTransmitInfo(_TransmitInfo);
               
                // Runs only after a successful add. It also prunes expired rules before writing.
                WriteTransmitList();

                
            }
            catch (Exception ex)
            {
                // Only the message is logged. A failure before AddTransmitInfo leaves both
                // dictionaries unchanged.
                ExceptionLogger.Write("转发链路设置失败" + ex.Message);
            }
        }

        /// <summary>
        /// 添加转发链路
        /// </summary>
        /// <param name="transmitInfo"></param>
        private static void AddTransmitInfo(TransmitInfo transmitInfo)
        {
            // Serializes adds, so the ContainsKey checks below and the AddOrUpdate calls that
            // follow them do not interleave with another add.
            lock (TransmitMNDic)
            {

                String ipport;
                if (transmitInfo == null)
                {
                    return;
                }
                // The address is parsed first, so a malformed IP stores nothing in either dictionary.
                var ipep = new IPEndPoint(IPAddress.Parse(transmitInfo.IP), transmitInfo.Port);
                ipport = String.Format("{0}:{1}", transmitInfo.IP, transmitInfo.Port.ToString());
                if (!TransmitMNDic.ContainsKey(transmitInfo.EquipMN))
                {
                    var tlist = new ConcurrentDictionary<String, TransmitInfo>();
                    // Outer entries are created only in this method, under the lock. The update
                    // delegate yields the new dictionary in every case.
                    TransmitMNDic.AddOrUpdate(transmitInfo.EquipMN, tlist,
                        (keyt, value) =>
                        {
                            if (value != tlist)
                            {
                                value = tlist;
                            }
                            return value;
                        });
                }

                var t = TransmitMNDic[transmitInfo.EquipMN];
                // Whether or not the key exists, the stored value ends up as this transmitInfo.
                t.AddOrUpdate(ipport, transmitInfo,
                    (keyt, value) =>
                    {
                        if (value != transmitInfo)
                        {
                            value = transmitInfo;
                        }
                        return value;
                    });

                if (!TransmitMNDic_IPEndPoint.ContainsKey(transmitInfo.EquipMN))
                {
                    var tlist = new ConcurrentDictionary<String, IPEndPoint>();
                    TransmitMNDic_IPEndPoint.AddOrUpdate(transmitInfo.EquipMN, tlist,
                        (keyt, value) =>
                        {
                            if (value != tlist)
                            {
                                value = tlist;
                            }
                            return value;
                        });
                }

                // The endpoint parsed above is stored under the same device and ip:port key as the
                // TransmitInfo.
                TransmitMNDic_IPEndPoint[transmitInfo.EquipMN].AddOrUpdate(ipport, ipep,
                    (keyt, value) =>
                    {
                        if (value != ipep)
                        {
                            value = ipep;
                        }
                        return value;
                    });
            }
        }

        /// <summary>
        /// 将转发链路写入文件
        /// </summary>
        private static void WriteTransmitList()
        {
            // Collects only the rules that are still valid when the scan reaches them.
            StringBuilder transStr = new StringBuilder();
            //清理链路
            lock (_lock)
            {
                foreach (ConcurrentDictionary<string, TransmitInfo> transmitDictionary in TransmitMNDic.Values)
                {
                    foreach (TransmitInfo _TransmitInfo in transmitDictionary.Values)
                    {
                        if (_TransmitInfo.EndTime <= DateTime.Now)
                        {
                            // Removing from a ConcurrentDictionary while enumerating it is
                            // allowed. Removed rules are left out of the file.
                            RemoveTransmitInfo(_TransmitInfo);
                        }
                        else
                        {
                            transStr.AppendLine(_TransmitInfo.ToString());
                        }
                    }
                }

                #region 写入缓冲数据
                try
                {
                    // The file receives every rule still valid at this moment, one line per rule.
                    Quavolix.Communicate.Common.File.CacheWriter.Write(_TransmitFile, transStr.ToString());
                }
                catch (Exception ex)
                {
                    // A write failure is logged, and the rules in memory stay as they are.
                    ExceptionLogger.Write("转发链路写文件失败" + ex.Message);
                }
                #endregion

            }
        }

        /// <summary>
        /// 删除转发链路
        /// </summary>
        /// <param name="transmitInfo"></param>
        private static void RemoveTransmitInfo(TransmitInfo transmitInfo)
        {
            if (transmitInfo == null)
            {
                return;
            }
            // The lock is the rule object itself, so two removals of the same rule run one after
            // the other.
            lock (transmitInfo)
            {
                try
                {
                    String ipport = String.Format("{0}:{1}", transmitInfo.IP, transmitInfo.Port);
                    TransmitInfo recordTransmit = null;
                    IPEndPoint ipep = null;

                    // A device number absent from a dictionary throws, and the empty catch ignores
                    // it. The inner dictionaries are never removed.
                    TransmitMNDic[transmitInfo.EquipMN].TryRemove(ipport, out recordTransmit);
                    TransmitMNDic_IPEndPoint[transmitInfo.EquipMN].TryRemove(ipport, out ipep);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
