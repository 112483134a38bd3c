/*
 * Keeps the set of active forwarding instructions: for each monitoring-object code, the target
 * addresses its data goes to and the time the forwarding ends. Entries come from a command session
 * through ExecCommand, or from TransmitFile.dat at startup. Each entry is stored twice, as a
 * TransmitInfo and as an IPEndPoint, both under the key "IP:Port". The file is rewritten with all
 * unexpired entries after each command. Expired entries are dropped by a timer every ten minutes
 * and during each rewrite; TransmitInfo.ToString defines the file's line format.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;
using Quavolix.Communicate.Common;
using Quavolix.Communicate.Common.File;
using Quavolix.Communicate.Component.Log;

namespace Quavolix.Communicate.Component.Transmit
{
    /// <summary>
    /// 存储多个转发对象
    /// 第一个KEY是监测值编码，第二个Key是IP:PORT;monitorMN.GetHashCode()=Port.GetHashCode()
    /// </summary>
    public class TransmitList
    {
        /// <summary>
        /// Holds one TransmitInfo.ToString() line per active instruction; the static constructor
        /// loads it back.
        /// </summary>
        public static string _TransmitFile = AppDomain.CurrentDomain.BaseDirectory + "\\TransmitFile.dat";
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, TransmitInfo>> TransmitMNDic;
        /// <summary>
        /// Mirrors TransmitMNDic key for key with the parsed endpoint; AddTransmitInfo and
        /// RemoveTransmitInfo update both dictionaries together.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, IPEndPoint>> TransmitMNDic_IPEndPoint;
        private static Timer _TransmitTimer;
        private static object _lock = new object();

        static TransmitList()
        {
            TransmitMNDic = new ConcurrentDictionary<string, ConcurrentDictionary<string, TransmitInfo>>();
            TransmitMNDic_IPEndPoint = new ConcurrentDictionary<string, ConcurrentDictionary<string, IPEndPoint>>();
            ReadTransmitList();
            // The first expiry sweep runs 5 seconds after startup, then every 10 minutes.
            _TransmitTimer = new Timer(TransmitTimerCallBack, null, 5000, 1000 * 60 * 10);
        }

        /// <summary>
        /// 移除过期的转发指令
        /// </summary>
        /// <param name="state"></param>
        private static void TransmitTimerCallBack(object state)
        {
            // Shares _lock with WriteTransmitList, so a sweep and a file rewrite never prune at
            // the same time.
            lock (_lock)
            {
                // An entry expires when its EndTime is at or before now; expired entries are
                // collected first and removed after the enumeration ends.
                System.Collections.Generic.List<TransmitInfo> removeList = new System.Collections.Generic.List<TransmitInfo>();
                foreach (ConcurrentDictionary<string, TransmitInfo> tlist in TransmitMNDic.Values)
                {
                    foreach (TransmitInfo _transmitinfo in tlist.Values)
                    {
                        if (_transmitinfo.EndTime <= DateTime.Now)
                        {
                            removeList.Add(_transmitinfo);
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine(_transmitinfo);
                        }
                    }
                }
                for (int i = 0; i < removeList.Count; i++)
                {
                    RemoveTransmitInfo(removeList[i]);
                }
            }

        }


        /// <summary>
        /// 启动时读取转发缓存文件列表
        /// </summary>
        private static void ReadTransmitList()
        {
            if (!System.IO.File.Exists(_TransmitFile))
            {
                return;
            }
            using (System.IO.StreamReader sr = new System.IO.StreamReader(_TransmitFile))
            {
                string line = sr.ReadLine();
                // Reading stops at the end of the file or at the first empty line.
                while (!string.IsNullOrEmpty(line))
                {
                    // Fields follow TransmitInfo.ToString order: code, IP, port, start time, end
                    // time.
                    string[] oneTrans = line.Split(new char[] { ',' });
                    TransmitInfo transInfo = new TransmitInfo();
                    transInfo.EquipMN = oneTrans[0];
                    transInfo.IP = oneTrans[1];
                    transInfo.Port = int.Parse(oneTrans[2]);
                    transInfo.StartTime = DateTime.Parse(oneTrans[3]);
                    transInfo.EndTime = DateTime.Parse(oneTrans[4]);
                    // Instructions that expired while the process was down are not loaded again.
                    if (transInfo.EndTime > DateTime.Now)
                    {
                        AddTransmitInfo(transInfo);
                    }
                    line = sr.ReadLine();
                }
            }
        }

        /// <summary>
        /// 实时写入转发列表
        /// </summary>
        /// <param name="sessionObject"></param>
        public static void ExecCommand(Core.Interface.ISession sessionObject)
        {
            try
            {
                TransmitInfo transinfo = new TransmitInfo();
                transinfo.EquipMN = sessionObject.MN;
                // All parameters come from the session's value set under the empty key; a missing
                // IP gives an empty string and a missing Port gives 0.
                transinfo.IP = sessionObject.SessionData.PolValues[string.Empty]["IP"] == null ? string.Empty : sessionObject.SessionData.PolValues[string.Empty]["IP"].ToString();
                transinfo.Port = sessionObject.SessionData.PolValues[string.Empty]["Port"] == null ? 0 : int.Parse(sessionObject.SessionData.PolValues[string.Empty]["Port"].ToString());
                // Without a ForwardCmd value the end time comes from "End"; otherwise it comes
                // from "EndTime".
                if (sessionObject.SessionData.PolValues[string.Empty]["ForwardCmd"] == null)
                {
                    transinfo.EndTime = DateTime.Parse(sessionObject.SessionData.PolValues[string.Empty]["End"].ToString());//EndTime
                }
                else
                {
                    transinfo.EndTime = DateTime.Parse(sessionObject.SessionData.PolValues[string.Empty]["EndTime"].ToString());//EndTime
                }
                // KeepForward must be present and must be an integer: if parsing fails, the catch
                // below logs it and the instruction is neither stored nor written.
                int keepTime = int.Parse(sessionObject.SessionData.PolValues[string.Empty]["KeepForward"].ToString());
                // The file is rewritten only after the instruction is in memory, so the new entry
                // is written too.
                AddTransmitInfo(transinfo);
                WriteTransmitList();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write("转发指令处理失败" + ex.Message);
            }

        }

        /// <summary>
        /// 添加转发目标对象
        /// </summary>
        /// <param name="transmitInfo"></param>
        private static void AddTransmitInfo(TransmitInfo transmitInfo)
        {
            // Locking the dictionary serializes adds, so both dictionaries get each entry in step.
            lock (TransmitMNDic)
            {
                if (transmitInfo == null)
                {
                    return;
                }
                // The address is parsed first, so a malformed IP stores nothing in either dictionary.
                IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(transmitInfo.IP), transmitInfo.Port);
                // The key uses the IP text as received, so the same address written two ways gives
                // two entries. Adding the same code and IP:Port again replaces the earlier entry,
                // e.g. with a later end time.
                string ip_port = string.Format("{0}:{1}", transmitInfo.IP, transmitInfo.Port.ToString());
                if (!TransmitMNDic.ContainsKey(transmitInfo.EquipMN))
                {
                    ConcurrentDictionary<string, TransmitInfo> tlist = new ConcurrentDictionary<string, TransmitInfo>();
                    TransmitMNDic.AddOrUpdate(transmitInfo.EquipMN, tlist, (keyt, value) => { if (value != tlist) { value = tlist; } return value; });
                }
                TransmitMNDic[transmitInfo.EquipMN].AddOrUpdate(ip_port, transmitInfo, (keyt, value) => { if (value != transmitInfo) { value = transmitInfo; } return value; });
                if (!TransmitMNDic_IPEndPoint.ContainsKey(transmitInfo.EquipMN))
                {
                    ConcurrentDictionary<string, IPEndPoint> tlist = new ConcurrentDictionary<string, IPEndPoint>();
                    TransmitMNDic_IPEndPoint.AddOrUpdate(transmitInfo.EquipMN, tlist, (keyt, value) => { if (value != tlist) { value = tlist; } return value; });
                }
                TransmitMNDic_IPEndPoint[transmitInfo.EquipMN].AddOrUpdate(ip_port, ipep, (keyt, value) => { if (value != ipep) { value = ipep; } return value; });
            }

        }

        /// <summary>
        /// 实时把监测对象转发列表写入到文件中
        /// </summary>
        private static void WriteTransmitList()
        {
            System.Text.StringBuilder string_builder = new System.Text.StringBuilder();
            // Pruning and writing run under _lock, so the file matches the dictionaries as they
            // stand after the prune.
            lock (_lock)
            {
                foreach (ConcurrentDictionary<string, TransmitInfo> tlist in TransmitMNDic.Values)
                {
                    foreach (TransmitInfo transmit in tlist.Values)
                    {
                        if (transmit.EndTime <= System.DateTime.Now)
                        {
                            // Expired entries are removed during the enumeration;
                            // ConcurrentDictionary enumeration allows this.
                            RemoveTransmitInfo(transmit);
                        }
                        else
                        {
                            string_builder.AppendLine(transmit.ToString());
                        }
                    }
                }
                try
                {
                    // A write failure is only logged; the in-memory list stays as pruned.
                    CacheWriter.Write(_TransmitFile, string_builder.ToString());
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write("转发列表写文件失败" + ex.Message);
                }
            }
        }


        /// <summary>
        /// Removes the entry's IP:Port key from both inner dictionaries; an unknown code raises
        /// KeyNotFoundException, which is swallowed. An inner dictionary is kept even when it
        /// becomes empty.
        /// </summary>
        private static void RemoveTransmitInfo(TransmitInfo transmitInfo)
        {
            if (transmitInfo == null)
            {
                return;
            }
            lock(transmitInfo)
            {
                try
                {
                    string ipport = string.Format("{0}:{1}", transmitInfo.IP, transmitInfo.Port);
                    TransmitInfo transmitremove = null;
                    IPEndPoint ipep = null;
                    TransmitMNDic[transmitInfo.EquipMN].TryRemove(ipport, out transmitremove);
                    TransmitMNDic_IPEndPoint[transmitInfo.EquipMN].TryRemove(ipport, out ipep);
                }
                catch (Exception)
                { }
            }
           
        }
    }

    /// <summary>
    /// 转发对象
    /// </summary>
    public class TransmitInfo
    {
        /// <summary>
        /// Fields of one forwarding instruction; StartTime and EndTime default to the time the
        /// object is constructed.
        /// </summary>
        public string EquipMN = string.Empty;
        public string IP = string.Empty;
        public int Port = 0;
        public DateTime StartTime = DateTime.Now;
        public DateTime EndTime = DateTime.Now;

        /// <summary>
        /// 转发对象更新
        /// </summary>
        /// <param name="transmitInfo"></param>
        public void Update(TransmitInfo transmitInfo)
        {
            // Copies every field except StartTime.
            this.EquipMN = transmitInfo.EquipMN;
            this.IP = transmitInfo.IP;
            this.Port = transmitInfo.Port;
            this.EndTime = transmitInfo.EndTime;
        }

        public override string ToString()
        {
            // ReadTransmitList parses this line back by splitting on commas; the dates use the
            // current culture's default format.
            return string.Format("{0},{1},{2},{3},{4}", this.EquipMN, this.IP, this.Port, this.StartTime, this.EndTime);
        }
    }
}
