/*
 * Forwards captured packets to configured targets by writing them into Redis hashes, and keeps
 * per-target send queues that it rebuilds from cache files at startup. OnOriginalPackagesCatch
 * splits incoming data into packets and hands each one to TransmitData. TransmitData forwards only
 * packets whose CN code is listed in the TransmitCN setting. Targets for an MN come from
 * getTargertIPPort: the global list in the transmit config plus any endpoints registered for that
 * MN in TransmitList. Packets bound for the address in the BuIP setting get a fresh GUID as their
 * QN, and that GUID is also the hash field or log id. Dispose passes shutdown to every queue, so
 * their unsent packets are saved to files.
 */
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Core;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Core.LinkToken;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Quavolix.Communicate.Config;
using System.Configuration;
using Quavolix.Communicate.Component.Redis;
using CSRedis;

namespace Quavolix.Communicate.Component.Transmit
{
    /// <summary>
    /// 转发-管理类
    /// </summary>
    public class TransmitManger : ITransmitManger, IDisposable
    {
        /// <summary>
        /// 队列字典 key=MN_targetip:targetport
        /// </summary>
        private ConcurrentDictionary<string, TransmitQueue> QueueDic;
        /// <summary>
        /// Hash writes in TransmitData go through this client, one hash per target, named
        /// "address-port".
        /// </summary>
        private CSRedisClient redis_WaitDB6 = CSRedisHelper.Instance(6);
        /// <summary>
        /// Targets whose address text equals this setting get the packet's QN replaced with a new
        /// GUID before it is stored.
        /// </summary>
        private string BuIP = ConfigurationManager.AppSettings["BuIP"];
        private TransmitConfig tc = ConfigManager.GetTransmitConfig();
        /// <summary>
        /// Set of CN codes to forward, filled from TransmitCN; key and value are the same string.
        /// </summary>
        Dictionary<string, string> cns = new Dictionary<string, string>();
        /// <summary>
        /// 构造函数
        /// </summary>
        public TransmitManger()
        {
            QueueDic = new ConcurrentDictionary<string, TransmitQueue>();

            // Cache files are named address_port_MN_guid.txt by TransmitQueue.saveQueue, so
            // splitting on '_' gives address, port and MN in the first three slots. For example, a
            // file for port 9000 and MN ABC yields key ABC_<address>:9000, the same key form that
            // pushToQueue builds.
            List<string> fileList = TranmitCacheManger.GetFileList();
            if (fileList != null)
            {
                foreach (var file in fileList)
                {
                    // A malformed name (too few parts, bad address or port) is logged and only
                    // that file is skipped.
                    try
                    {
                        string[] fileName = file.Split('_');

                        string BuIP = fileName[0];
                        string port = fileName[1];
                        string MN = fileName[2];
                        string temp_key = string.Format("{0}_{1}:{2}", MN, BuIP, port);

                        // Creating a TransmitQueue starts its send thread, so one queue is built
                        // per key. Later files for the same key are only added to its FileList, in
                        // listing order.
                        if (!QueueDic.ContainsKey(temp_key))
                        {
                            IPEndPoint ipendpoint = new IPEndPoint(IPAddress.Parse(BuIP), int.Parse(port));
                            TransmitQueue transmitQueue = new TransmitQueue(MN, ipendpoint);
                            QueueDic.AddOrUpdate(temp_key, transmitQueue,
                                (dickey, value) =>
                                {
                                    if (value != transmitQueue)
                                    {
                                        value = transmitQueue;
                                    }
                                    return value;
                                });
                        }
                        QueueDic[temp_key].FileList.Enqueue(file);
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Write("转发反序列化出错，请检查序列化文件是否存在或名称正确" + ex.ToString());
                    }
                }
            }
            // Every comma-separated entry becomes a forwarded CN; a repeated entry makes
            // Dictionary.Add throw, and the constructor fails.
            string[] strs = ConfigurationManager.AppSettings["TransmitCN"].Split(',');
            if (strs != null && strs.Length > 0)
            {
                foreach (string entity in strs)
                {
                    cns.Add(entity, entity);
                }
            }
        }

        /// <summary>
        /// 原始包捕获
        /// </summary>
        public void OnOriginalPackagesCatch(string serverIdentity, string MN, string packageType, StringBuffer originalPackages)
        {
            // Only received packets are forwarded; packets this side sent are ignored.
            if (packageType == PackageType.Send)
            {
                return;
            }
            // Stays true when every packet's TransmitData returned true (including packets skipped
            // for their CN) or when there are no packets. It becomes false at the first failure,
            // and the loop stops there.
            bool transmitted = true;
            StringBuffer strs = PackageTool.GetPackets(originalPackages);
            if (strs == null)
                return;

            //判断该报文是不是转发报文，如果是直接转发
            for (int i = 0; i < strs.Count; i++)
            {
                if (TransmitData(strs[i]) == false)
                {
                    transmitted = false;
                    break;
                }
                transmitted = true;
            }
            if (transmitted)
                return;

            // Fallback after a failed Redis hash write or packet parse: every packet, including
            // those already stored, is written once per target through RedisLog.WriteRedis with
            // its own GUID.
            List<IPEndPoint> ipPortList = getTargertIPPort(MN);
            foreach (IPEndPoint ip in ipPortList)
            {
                for (int i = 0; i < strs.Count; i++)
                {
                    string dataintext = strs[i];
                    // ip.ToString() gives "address:port", which is split here into the address and
                    // the port.
                    string temp_key = ip.ToString();
                    var masterIps = temp_key.Split(':');
                    string BuIP = masterIps[0];
                    string tempPort = masterIps[1];
                    string guid = Guid.NewGuid().ToString();
                    if (BuIP == this.BuIP)
                    {
                        dataintext = ReplaceQN(strs[i], guid);
                    }
                    // Stored value has the form address:port>MN>packed-datagram, the same form
                    // TransmitData uses.
                    string key_value = BuIP + ":" + tempPort + ">" + MN + ">" + PackageTool.PackDatagramOfPacket(dataintext);
                    RedisLog.WriteRedis(key_value, BuIP, tempPort, guid);
                }
            }
        }
        /// <summary>
        /// 转发包发redis数据库
        /// </summary>
        /// <param name="strpackage"></param>
        /// <returns>写入失败时返回false</returns>
        public bool TransmitData(string strpackage)
        {
            try
            {
                // An empty packet counts as handled, so it does not trigger the fallback.
                if (string.IsNullOrEmpty(strpackage))
                {
                    return true;
                }
                // MN and CN are the text after the first case-insensitive "MN=" or "CN=", up to
                // the next ';'. For example, "ST=22;CN=2011;MN=AB1;..." gives CN 2011 and MN AB1.
                // A packet lacking either tag throws on index 1 and returns false through the
                // outer catch.
                string[] MNs = System.Text.RegularExpressions.Regex.Split(strpackage, "MN=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                string MN = MNs[1].Split(';')[0];
                string[] CNs = System.Text.RegularExpressions.Regex.Split(strpackage, "CN=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                string CN = CNs[1].Split(';')[0];//COMMANDNUM
                // Packets with a CN not in TransmitCN are not forwarded, but still report true.
                if (!cns.ContainsKey(CN))
                {
                    return true;
                }

                List<IPEndPoint> ips = getTargertIPPort(MN);
                if (ips != null && ips.Count > 0)
                {
                    // Each target gets its own GUID, used as the field in hash "address-port". A
                    // failed write returns false at once, and earlier targets stay written.
                    for (int i = 0; i < ips.Count; i++)
                    {
                        var ipport = ips[i].ToString();
                        string[] masterIp = ipport.Split(':');
                        string guid = Guid.NewGuid().ToString();
                        string BuIP = masterIp[0];
                        int port = int.Parse(masterIp[1]);
                        // Only the BuIP target gets the fresh QN; the other targets keep the packet's own.
                        string package = strpackage;
                        if (BuIP == this.BuIP)
                        {
                            package = ReplaceQN(strpackage, guid);
                        }
                        string key_value = BuIP + ":" + port.ToString() + ">" + MN + ">" + PackageTool.PackDatagramOfPacket(package);
                        try
                        {
                            redis_WaitDB6.HSet(BuIP + "-" + port.ToString(), guid, key_value);
                        }
                        catch (Exception ex)
                        {
                            ExceptionLogger.Write("转发写入redis异常：" + ex.StackTrace + " " + ex.Message);
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write("转发写入redis异常：" + ex.StackTrace + " " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// 替换QN
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        private string ReplaceQN(string package, string QN)
        {
            try
            {
                // Keeps everything before "QN=" and everything from the first ';' after it. For
                // example, "ST=22;QN=777;CN=1" with QN g becomes "ST=22;QN=g;CN=1". Contains is
                // case-sensitive, while the split is not.
                if (package.Contains("QN="))
                {
                    string[] QNs = System.Text.RegularExpressions.Regex.Split(package, "QN=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    return string.Format("{0}QN={1}{2}", QNs[0], QN, QNs[1].Substring(QNs[1].IndexOf(";", 0), QNs[1].Length - QNs[1].IndexOf(";", 0)));
                }
                else
                {
                    // With no QN field, the new one is put in front as "QN=g;".
                    return string.Format("QN={0};" + package, QN);
                }
            }
            catch (Exception)
            {
                // If no ';' follows "QN=", Substring throws and the packet is returned unchanged.
                return package;
            }
        }
        /// <summary>
        /// 数据入队列
        /// </summary>
        /// <param name="MN"></param>
        /// <param name="originalPackages"></param>
        /// <returns></returns>
        private void pushToQueue(List<IPEndPoint> ipPortList, string MN, StringBuffer originalPackages)
        {
            foreach (var ip in ipPortList)
            {
                // Queue key is MN_address:port, the same form the constructor rebuilds from cache
                // file names.
                string temp_mn = string.Format("{0}_{1}", MN, ip.ToString());
                // One queue per key: building a queue starts its send thread.
                lock (QueueDic)
                {
                    if (!QueueDic.ContainsKey(temp_mn))
                    {
                        QueueDic.TryAdd(temp_mn, new TransmitQueue(MN, ip));
                    }
                }
                TransmitQueue transmitQueue = QueueDic[temp_mn];
                for (int i = 0; i < originalPackages.Count; i++)
                {
                    transmitQueue.Push(originalPackages[i]);
                }

            }
        }
        /// <summary>
        /// 获取所有转发目标IP
        /// </summary>
        /// <param name="MN"></param>
        /// <returns></returns>
        private List<IPEndPoint> getTargertIPPortALL(string MN)
        {
            // Ignores MN and returns the config's list itself, not a copy.
            return tc.AllTransmitIPAndPointList;
        }

        /// <summary>
        /// Builds a fresh list: global targets first, then the MN's endpoints from TransmitList
        /// that have an address and a positive port and are not already present (IPEndPoint
        /// equality compares address and port). For example, global [A:1] plus MN entries [A:1,
        /// B:2, C:0] gives [A:1, B:2].
        /// </summary>
        private List<IPEndPoint> getTargertIPPort(string MN)
        {
            List<IPEndPoint> ipendpoint = new List<IPEndPoint>();

            List<IPEndPoint> globalTargets = tc.AllTransmitIPAndPointList;
            if (globalTargets != null) ipendpoint.AddRange(globalTargets);

            if (TransmitList.TransmitMNDic_IPEndPoint.ContainsKey(MN))
            {
                ICollection<IPEndPoint> tempip = TransmitList.TransmitMNDic_IPEndPoint[MN].Values;
                foreach (IPEndPoint ip in tempip)
                {
                    if (ip.Address != null && ip.Port > 0)
                    {
                        // A new endpoint is built from the address text and port, so the list
                        // holds its own instances.
                        IPEndPoint temp = new IPEndPoint(IPAddress.Parse(ip.Address.ToString()), ip.Port);
                        if (!ipendpoint.Contains(temp))
                            ipendpoint.Add(temp);
                    }
                }
            }

            return ipendpoint;
        }



        public void Dispose()
        {
            try
            {
                // Each queue's Dispose stops its send loop and saves its unsent packets to a cache
                // file, which this constructor reloads on the next start.
                foreach (var transmitQueue in QueueDic.Values)
                {
                    transmitQueue.Dispose();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
