/*
 * Forwards packets queued in Redis to TCP endpoints and tracks which ones were answered. Every 30
 * seconds StartScan starts one background ScanRedisAndTransmit thread per new key in database 6;
 * each key is a hash named "host-port" whose values read "host:port>middle>packet". A thread sends
 * its hash's entries, and resends matching entries waiting in database 1, through a
 * RedisTransmitClient cached per host:port in TCDic. Replies reach DealReceived, which moves
 * answered entries from database 1 to the success hashes in database 2. RedisDelete empties those
 * hashes every five hours when saving is off.
 */
using CSRedis;
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Core.LinkToken;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Quavolix.Communicate.Component.Redis
{
    public class TransmitFromRedis : IDisposable
    {
        #region 获取qn
        /// <summary>
        /// Returns the text after the first "QN=" (matched without case) up to the next ";" or the
        /// end; "ST=91;QN=A1;CN=1" gives "A1", and a string without "QN=" gives an empty string.
        /// </summary>
        private string GetQN(string str)
        {
            string qnstr = string.Empty;
            if (str.Contains("QN="))
            {
                string[] strsQN = Regex.Split(str, "QN=", RegexOptions.IgnoreCase);
                if (strsQN.Length > 1)
                {
                    try
                    {
                        string[] getstr = strsQN[1].Split(';');
                        if (getstr.Length > 0)
                        {
                            qnstr = getstr[0];
                        }
                    }
                    catch { }
                }
            }
            return qnstr;
        }
        #endregion
        #region 获取mn
        /// <summary>
        /// Same rule for MN: "QN=A1;MN=X9" gives "X9", and the catch logs the whole string when
        /// splitting fails.
        /// </summary>
        private string GetMN(string str)
        {
            string mnstr = string.Empty;
            if (str.Contains("MN="))
            {
                string[] strsMN = Regex.Split(str, "MN=", RegexOptions.IgnoreCase);
                if (strsMN.Length > 1)
                {
                    try
                    {
                        string[] getstr = strsMN[1].Split(';');
                        if (getstr.Length > 0)
                        {
                            mnstr = getstr[0];
                        }
                    }
                    catch
                    {
                        ExceptionLogger.Write("MN获取失败，回应报文：" + str);
                    }
                }
            }
            return mnstr;
        }
        #endregion

        /// <summary>
        /// Compared with the host part of each entry; entries for this host go through database 1,
        /// so they are resent until answered.
        /// </summary>
        private string BuIP = ConfigurationManager.AppSettings["BuIP"];
        /// <summary>
        /// Only the exact text "true" turns on saving to database 2, and only "false" runs
        /// RedisDelete; a missing setting does neither.
        /// </summary>
        private string IsSave=ConfigurationManager.AppSettings["SuccesIsSave"];
        /// <summary>
        /// Created when this object is built; a client that failed to create is null, and each use
        /// of it then fails inside the callers' catch blocks, which log it.
        /// </summary>
        private CSRedisClient redis_WaitResDB = Redis.CSRedisHelper.Instance(1);//包含ip的键表
        private CSRedisClient redis_WaitDB6 = Redis.CSRedisHelper.Instance(6);//保存向数采发送的命令的数据库；
        private CSRedisClient redis_SendSuccess = Redis.CSRedisHelper.Instance(2);//发送成功的数据表
        /// <summary>
        /// One client per "host:port", shared by every scan thread that sends to that address.
        /// </summary>
        private ConcurrentDictionary<string, RedisTransmitClient> TCDic = new ConcurrentDictionary<string, RedisTransmitClient>();
        /// <summary>
        /// Keys that already have a scan thread; keys are only ever added, so each key keeps its
        /// one thread until Dispose.
        /// </summary>
        private ConcurrentBag<string> MNThread = new ConcurrentBag<string>();
        private volatile bool _Disposed;

        #region 开启特定MN号的线程
        public void StartScan()
        {
            while (!_Disposed)
            {
                string[] keys;
                try
                {
                    // A failed key listing waits 30 seconds before trying again.
                    keys = redis_WaitDB6.Keys("*");
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write("取Redis转发键失败redis_WaitDB:" + ex.ToString());
                    Thread.Sleep(30000);
                    continue;
                }
                foreach (var item in keys)
                {
                    ThreadStart threadStart = null; 
                    try
                    {
                        // Only this loop adds to MNThread, so the check and the add cannot race
                        // with each other.
                        if (!MNThread.Contains(item))
                        {
                            MNThread.Add(item); 
                            if (threadStart == null) threadStart = () => { ScanRedisAndTransmit(item); }; 
                            var thread = new Thread(threadStart) { IsBackground = true };
                            thread.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Write("线程ipport：" + item + "  初始化线程失败：" + ex.ToString());
                    }
                }
                Thread.Sleep(30000);//每30秒线程工作一次
            }
        }
        #endregion

        #region 线程扫描相应数据库、转发、接收回应
        /// <summary>
        /// ipport is the database 6 key in "host-port" form; each pass first resends database 1
        /// entries for this address and then drains this address's hash in database 6, with a
        /// one-second pause before each pass.
        /// </summary>
        public void ScanRedisAndTransmit(string ipport)
        {
            while (!_Disposed)
            {
                Thread.Sleep(1000);
                string[] iplist;
                try
                {
                    // Every thread reads every key in database 1 on each pass and keeps only the
                    // entries for its own address.
                    iplist = redis_WaitResDB.Keys("*");//存储所有的命令键
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write("取Redis发送失败redis_IsSendDB:" + ex.ToString());
                    continue;
                }
                foreach (var keyitem in iplist)
                {
                    try
                    {
                        string keyval = redis_WaitResDB.Get(keyitem);//所有的value
                        if (string.IsNullOrEmpty(keyval)) continue;
                        // An entry must split into exactly three parts on ">" and its first part
                        // into host and port; other entries are skipped and left in place.
                        var keyvals = keyval.Split('>');
                        if (keyvals.Length != 3)
                            continue;
                        if (keyvals.Length == 3)
                        {
                            var ipport1 = keyvals[0].Split(':');
                            if (ipport1.Length != 2)
                                continue;
                            // Turning "host:9000" into "host-9000" matches the entry against this
                            // thread's key.
                            if (ipport == keyvals[0].Replace(':', '-'))
                            {
                                // A failed send stops the resend pass for this address; nothing is
                                // deleted here, since database 1 entries are removed only when
                                // DealReceived sees their QN.
                                if(!SendPackage(keyvals[0], keyvals[2]))
                                {
                                    break;
                                }
                                Thread.Sleep(30);//发送间隔时间
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Write("取Redis发送失败redis_IsSendDB:" + ex.ToString());
                    }
                }
                #region 从其他列表取

                try
                {
                    // HGetAll gives the fields as they are at this moment; each value is read
                    // again with HGet, so a field removed in between comes back empty and is
                    // skipped.
                    var dis = redis_WaitDB6.HGetAll(ipport);
                    foreach (var item in dis.Keys)
                    {
                        string value = redis_WaitDB6.HGet(ipport, item);
                        if (string.IsNullOrEmpty(value))
                        {
                            continue;
                        }
                        else
                        {
                            var values = value.Split('>');
                            // An entry without its three parts can never be sent; it is dropped so
                            // the entries after it are still sent.
                            if (values.Length < 3)
                            {
                                ExceptionLogger.Write("格式不正确，无法转发：" + value);
                                redis_WaitDB6.HDel(ipport, item);
                                continue;
                            }
                            // Entries for BuIP are copied to database 1 under their QN so a reply
                            // can be matched to them, and resent from there. Entries for other
                            // hosts go to the success table when saving is on, once they are sent.
                            if (BuIP == values[0].Split(':')[0])
                            {
                                // The send result is not checked, and the entry leaves database 6
                                // below even if the send failed; the copy in database 1 remains.
                                redis_WaitResDB.Set(item, value);
                                SendPackage(values[0], values[2]);
                            }
                            else
                            {
                                // A failed send keeps the entry, and those after it, for the next
                                // pass.
                                if (!SendPackage(values[0], values[2]))
                                {
                                    break;
                                }
                                if (IsSave == "true")
                                {
                                    // The success hash is named by the entry's middle part; the
                                    // field is the database 6 field name and the value is the
                                    // whole entry.
                                    redis_SendSuccess.HSet(values[1], item, value);
                                }
                            }
                            // Reached only after a successful send or through the BuIP branch.
                            redis_WaitDB6.HDel(ipport, item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write("取Redis发送失败redis_WaitDB:" + ex.ToString());
                }
                #endregion
                Thread.Sleep(30);//发送间隔时间
            }
        }

        private bool SendPackage(string ipport, string package)//发送过程
        {
            bool sendsuccess=true;
                     
            try
            {
                // A new client connects in its constructor; if that fails the client is still
                // cached and tries to connect again on the send below.
                if (!TCDic.ContainsKey(ipport) || TCDic[ipport] == null)
                {                    
                    var rtl = new RedisTransmitClient(ipport);//tcpclient 加载                       
                    // Replies arriving on this link are handled by DealReceived.
                    rtl.ReceivePacket += DealReceived;
                    // If another thread cached a client for the same address in between, the new
                    // client replaces it in the dictionary.
                    TCDic.AddOrUpdate(ipport, rtl, (key, link) =>
                    {
                        if (link.GetHashCode() != rtl.GetHashCode())
                        {
                            link = rtl;
                        }
                        return link;
                    });
                }
                //send
                var sendLink = TCDic[ipport];
                // True means the bytes were handed to the socket, not that the server answered.
                sendsuccess= sendLink.SendDataStr(package);
            }
            catch (Exception ex)
            {
                sendsuccess= false;
                ExceptionLogger.Write("redis转发异常" + ex.Message + "数据包：" + package);
            }
            return sendsuccess;
        }



        /// <summary>
        /// Runs on a thread-pool thread for each chunk read on a link, so calls for one link can
        /// overlap.
        /// </summary>
        private void DealReceived(SocketLink socketLink)
        {
            try
            {
                StringBuffer remainData;
                // PackageTool splits whole packets out of the link's buffered data.
                StringBuffer packetslist = PackageTool.GetPacketsFromDatagram(socketLink.dataBuffer, out remainData);//获取数据包
                if (packetslist != null && packetslist.Count > 0)
                {
                    for (int i = 0; i < packetslist.Count; i++)
                    {
                        string packet = packetslist[i];
                        if (packet.Contains("QN="))
                        {
                            string[] strsQN = Regex.Split(packet, "QN=", RegexOptions.IgnoreCase);
                            if (strsQN.Length > 1)
                            {
                                try
                                {
                                    string[] getstr = strsQN[1].Split(';');
                                    if (getstr.Length > 0)
                                    {
                                        string qnstr = getstr[0];
                                        // The QN is the database 1 key; a reply whose QN is not
                                        // there is logged and skipped.
                                        string value = redis_WaitResDB.Get(qnstr);
                                        if (value == null)
                                        {
                                            ExceptionLogger.Write("获取出错redis_IsSendDB：" + qnstr);
                                            continue;
                                        }
                                        try
                                        {
                                            OperationLogger.Write("收到回应报文：" + value);
                                        }
                                        catch (Exception)
                                        { }
                                        string[] strs = value.Split('>');
                                        if (strs.Length == 3)
                                        {
                                            // A three-part entry is saved under its middle part;
                                            // in either case the database 1 key is deleted below,
                                            // so the entry is no longer resent.
                                            SaveToSendSuccess(strs[1], qnstr, value);
                                        }
                                        else
                                        {
                                            ExceptionLogger.Write("格式不正确，无法缓存至成功列表：" + value);
                                        }
                                        redis_WaitResDB.Del(qnstr);
                                    }


                                }
                                catch (Exception ex)
                                {
                                    ExceptionLogger.Write("更新Redis失败" + strsQN[1]+ex.Message);
                                }
                            }
                        }
                    }
                   
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Write("接受回应异常："+ex.Message);
            }
            
            
        }
        #endregion

        #region 保存转发成功的数据到另一个redis库
        /// <summary>
        /// Does nothing unless saving is on.
        /// </summary>
        private void SaveToSendSuccess(string mn, string qnstr, string value)
        {
            if (IsSave == "true")
            {
                redis_SendSuccess.HSet(mn, qnstr, value);
            }
        }
        #endregion

        public void RedisDelete()
        {
            // The loop runs only while the setting is "false"; any other value returns at once.
            while (IsSave == "false")
            {
                #region 删除，成功
                try
                {
                    string[] keylist = redis_SendSuccess.Keys("*");
                    foreach (var item in keylist)
                    {
                        try
                        {
                            // Removes every field of each hash; if that fails, for example on a
                            // key that is not a hash, the whole key is deleted.
                            foreach (var k in redis_SendSuccess.HGetAll(item).Keys)
                            {
                                redis_SendSuccess.HDel(item,k);
                            }
                            
                        }
                        catch (Exception)
                        {
                            redis_SendSuccess.Del(item); 
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write("redis 定时删除出差" + ex.Message);
                }
                // 18,000,000 ms is 5 hours.
                Thread.Sleep(18000000);//删除时间为 5小时 18000000
                #endregion
            }
        }
        #region 释放资源
        public void Dispose()
        {
            // Ends the scan threads, so no disposed client is used again.
            _Disposed = true;
            try
            {
                // Each client disconnects and frees its socket, and logs its own errors inside
                // Dispose; an error thrown here is rethrown.
                foreach (var item in TCDic.Values)
                {
                    item.Dispose();
                }
            }
            catch (Exception)
            {

                throw;
            }
        }
        #endregion
    }
}
