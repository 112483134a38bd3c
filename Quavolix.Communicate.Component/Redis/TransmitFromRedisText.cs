/*
 * Forwards text packets cached as .log files under Redis\WaitSend\<folder> to remote endpoints,
 * and clears each one once a reply carrying its QN arrives. StartScan polls WaitSend every 30 s
 * and starts one background ScanRedisAndTransmit thread per subfolder. Each thread first resends
 * the WaitResp files that belong to its folder, then sends the files in its own folder.
 * SendPackage keeps one RedisTransmitClient per "ip:port" in TCDic, and each client's replies go
 * to DealReceived. DealReceived finds the WaitResp file named by the reply's QN, optionally copies
 * it to SendOver, and deletes it.
 */
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Core.LinkToken;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;

namespace Quavolix.Communicate.Component.Redis
{
    public class TransmitFromRedisText : IDisposable
    {
        /// <summary>
        /// This is compared with the host part of each WaitSend file's first field. Matching files
        /// are still sent, but they are also copied to WaitResp and kept there until a reply with
        /// their QN arrives.
        /// </summary>
        string BuIP = ConfigurationManager.AppSettings["BuIP"];//隐患报文不进行转发的前置IP
        /// <summary>
        /// Only the exact string "true" turns on copies to SendOver. Any other value, or a missing
        /// key (null), means sent files are only deleted.
        /// </summary>
        string SaveTransFile = ConfigurationManager.AppSettings["SuccesIsSave"];//是否备份转发成功后的参数
        /// <summary>
        /// Keyed by the "ip:port" field read from the files. SendPackage adds entries lazily and
        /// nothing here removes them, so each endpoint's client is reused for the life of the
        /// object.
        /// </summary>
        Dictionary<string, RedisTransmitClient> TCDic = new Dictionary<string, RedisTransmitClient>();//摸个设备的连接上下文
        /// <summary>
        /// 重复发送队列
        /// </summary>
        List<string> MNThread = new List<string>();//防止重复发送同一个设备的ThreadSend（1/1）
        /// <summary>
        /// 切取QN字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string GetQN(string str)
        {
            // Returns the text after the first "QN=" up to the next ';', or empty. Contains is
            // case-sensitive while Split ignores case, so only an upper-case "QN=" is found. For
            // example, "CN=1;QN=abc;PW=x" gives "abc", and "QN=abc" with no ';' also gives "abc".
            string result = string.Empty;
            if (str.Contains("QN="))
            {
                string[] strSpl = System.Text.RegularExpressions.Regex.Split(str, "QN=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (strSpl.Length > 1)
                {
                    try
                    {
                        string[] parts = strSpl[1].Split(';');
                        if (parts.Length > 0)
                        {
                            result = parts[0];
                        }
                    }
                    catch 
                    {
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 切取MN字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string GetMN(string str)
        {
            // Works like GetQN but for "MN=", and it logs the whole input if extraction throws.
            string result = string.Empty;
            //1、MN存储格式为ipport；
            //2、重传文件名格式为MN；
            //3、目录结构为：Redis\WaitSend\ip+port\*.log ;Redis\WaitResp\*.log; Redis\SendOver\*.log
            if (str.Contains("MN="))
            {
                string[] strSpl = System.Text.RegularExpressions.Regex.Split(str, "MN=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (strSpl.Length > 1)
                {
                    try
                    {
                        string[] parts = strSpl[1].Split(';');
                        if (parts.Length > 0)
                        {
                            result = parts[0];
                        }
                    }
                    catch 
                    {
                        ExceptionLogger.Write("textMN获取失败，回应报文：" + str);
                    }
                }
            }
            return result;
        }
        Action<string> acSend;
        /// <summary>
        /// 扫描Wait中的文件，并压缩重复的文件
        /// </summary>
        public void StartScan()
        {
            // This is the WaitSend root under the application base directory; each of its
            // subfolders is one endpoint to scan.
            string logFile = string.Format("{0}Redis\\WaitSend", AppDomain.CurrentDomain.BaseDirectory);
            if (!Directory.Exists(logFile))
            {
                Directory.CreateDirectory(logFile);
            }
            // Never returns. CommunicateServer runs it on its own background thread.
            while (true)
            {
                DirectoryInfo theFolder = new DirectoryInfo(logFile);
                DirectoryInfo[] dirInfo = theFolder.GetDirectories(); //获取所有目录（路径）---WaitSend目录下的路径均含“>”，并且ipport有序排放

                foreach (DirectoryInfo NextFolder in dirInfo)
                {
                    try
                    {
                        // fileName is declared inside the loop body, so each lambda captures its
                        // own folder name rather than a shared variable.
                        ThreadStart threadStart = null;
                        string fileName = NextFolder.Name;
                        if (!MNThread.Contains(fileName))
                        {
                            MNThread.Add(fileName);
                            if (threadStart == null) threadStart = () => this.ScanRedisAndTransmit(logFile, fileName);
                            // Background threads do not keep the process alive at shutdown.
                            Thread thread = new Thread(threadStart) { IsBackground = true };
                            thread.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Write("text线程ipport：" + NextFolder.ToString() + "  初始化线程失败：" + ex.ToString());
                    }
                }
                //每30秒扫描一次
                System.Threading.Thread.Sleep(30000);
            }
        }

        /// <summary>
        /// 写入ipport的缓存
        /// </summary>
        /// <param name="path"></param>
        /// <param name="ipPort"></param>
        public void ScanRedisAndTransmit(string path, string ipPort)
        {
            // Each round pauses 1 s, resends this folder's WaitResp files, then drains this
            // folder's WaitSend files and pauses 30 ms.
            while (true)
            {
                System.Threading.Thread.Sleep(1000);
                //读取回应目录，将回应目录中的已发送的文件对应重新发送
                string resPath = path.Replace("WaitSend", "WaitResp");
                if (!Directory.Exists(resPath))
                {
                    Directory.CreateDirectory(resPath);
                }
                string[] resFiles = Directory.GetFiles(resPath, "*.log", System.IO.SearchOption.TopDirectoryOnly);
                int iCounter = 0;
                for (; iCounter < resFiles.Length; iCounter++)
                {
                    try
                    {
                        string contentFromFile = string.Empty;
                        try
                        {
                            if (File.Exists(resFiles[iCounter]))
                            {
                                using (StreamReader sr = new StreamReader(resFiles[iCounter]))//使用档案IO来进行缓存，确保发送和回应期间无论是否断连，都将被缓存至文件
                                {
                                    contentFromFile = sr.ReadToEnd();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            ExceptionLogger.Write("text读取文件失败" + e.ToString());
                            continue;
                        }


                        // Files hold "ip:port>x>payload". Only content with exactly three '>'
                        // fields and a two-part ip:port is resent; anything else, including empty
                        // content from a file that vanished, is skipped and left in place.
                        string[] LogMsg = contentFromFile.Split('>');
                        if (LogMsg.Length != 3)
                        {
                            continue;
                        }
                        string[] ipports = LogMsg[0].Split(':');
                        if (ipports.Length != 2)
                        {
                            continue;
                        }
                        // Folder names are the endpoint with ':' replaced by '-'. For example,
                        // content starting "host:9000>" belongs to folder "host-9000".
                        if ((ipPort == LogMsg[0].Replace(':', '-')) && (LogMsg.Length == 3))//这里IP加端口
                        {
                            // The send result is ignored. The file stays in WaitResp until
                            // DealReceived deletes it on a reply, so it is resent every round
                            // until then.
                            SendPackage(LogMsg[0], LogMsg[2]);//已发送的参数信息，第三位才是真正的数据参数，重新发送
                            System.Threading.Thread.Sleep(30);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Write("text重复发送失败发送失败redis_IsSendDB:" + ex.ToString());
                    }
                }
                try
                {
                    // Reads only this thread's own folder, in the order GetFiles returns.
                    string[] files = Directory.GetFiles(path + "\\" + ipPort, "*.log", System.IO.SearchOption.TopDirectoryOnly);
                    for (iCounter = 0; iCounter < files.Length; iCounter++)
                    {
                        string contentFromFile = string.Empty;
                        try
                        {
                            if (File.Exists(files[iCounter]))
                            {
                                using (StreamReader sr = new StreamReader(files[iCounter]))//使用档案IO来进行缓存，确保发送和回应期间无论是否断连，都将被缓存至文件
                                {
                                    contentFromFile = sr.ReadToEnd();
                                }
                            }
                            string[] LogMsg = contentFromFile.Split('>');
                            // The field count is not checked here, so content with fewer than
                            // three fields throws. The catch below logs it, and the file stays for
                            // the next round.
                            if (BuIP == LogMsg[0].Split(':')[0])//判断前置IP地址，若为不转发的IP则直接缓存到resPath中
                            {
                                // The file is copied to WaitResp before sending, so a quick reply
                                // can already find it. DealReceived looks it up as <QN>.log, so
                                // the file name must be the packet's QN for a reply to clear it.
                                File.Copy(files[iCounter], resPath + "\\" + Path.GetFileName(files[iCounter]), true);//将写入Wait中缓存的文件复制到Resp中
                                // The result is ignored. The WaitSend file is deleted either way,
                                // and the WaitResp copy is resent each round until a reply
                                // arrives.
                                SendPackage(LogMsg[0], LogMsg[2]);
                                File.Delete(files[iCounter]);
                            }
                            else
                            {
                                if (SendPackage(LogMsg[0], LogMsg[2]))
                                {
                                    // For example, Redis\WaitSend\host-9000\abc.log becomes
                                    // Redis\SendOver\host-9000\abc.log.
                                    string cpath = files[iCounter].Replace("WaitSend", "SendOver");
                                    if (!Directory.Exists(Path.GetDirectoryName(cpath)))
                                    {
                                        Directory.CreateDirectory(Path.GetDirectoryName(cpath));
                                    }
                                    if (SaveTransFile == "true")
                                    {
                                        File.Copy(files[iCounter], cpath, true);
                                    }
                                    File.Delete(files[iCounter]);
                                }
                                else
                                {
                                    // A failed send ends this folder's pass for the round, which
                                    // keeps later files from being sent before it. The failed file
                                    // is retried in the next round.
                                    break;
                                }
                            }

                        }
                        catch (Exception e)
                        {
                            ExceptionLogger.Write("text读取文件失败" + e.ToString());
                        }

                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write("text取Redis发送失败redis_WaitDB:" + ex.ToString());
                }
                //每30ms扫描一次
                System.Threading.Thread.Sleep(30);
            }
        }
        /// <summary>
        /// 发送参数
        /// </summary>
        /// <param name="ipport"></param>
        /// <param name="package"></param>
        /// <returns>true:发送成功；false:发送失败</returns>
        private bool SendPackage(string ipport, string package)
        {
            //1、建立连接连接成功
            //2、发送信息，发送成功
            bool resu = true;//是否发送成功
            // Returns SendDataStr's result, or false if creating the client or sending throws. The
            // send runs outside the lock, so threads for different endpoints do not wait on each
            // other's sends.
            try
            {
                RedisTransmitClient redisClient;
                // The client's ReceivePacket is wired to DealReceived, so replies are matched by
                // QN and not by the client that sent the packet. Every folder's thread sends
                // through here, so the dictionary is only used under its lock.
                lock (TCDic)
                {
                    if ((!TCDic.ContainsKey(ipport)) || (TCDic[ipport] == null))//连接类----正常存活时不会定时扫描
                    {
                        redisClient = new RedisTransmitClient(ipport);
                        redisClient.ReceivePacket += DealReceived;
                        TCDic.Add(ipport, redisClient);
                    }
                    redisClient = TCDic[ipport];
                }
                resu = redisClient.SendDataStr(package);
                // Logged whether or not SendDataStr reported success.
                OperationLogger.Write("textredis转发数据：" + package);
            }
            catch (Exception ex)
            {
                resu = false;
                ExceptionLogger.Write("textredis转发异常" + ex.Message);
            }
            return resu;
        }
        /// <summary>
        /// 处理接受的信息
        /// </summary>
        /// <param name="socketLink"></param>
        private void DealReceived(SocketLink socketLink)
        {
            // For each complete packet PackageTool extracts from the client's buffer, a QN selects
            // the WaitResp file to retire. That file is optionally copied to SendOver\<ip-port>
            // and then deleted, which ends its resends.
            try
            {
                StringBuffer dataOut;
                StringBuffer packets = PackageTool.GetPacketsFromDatagram(socketLink.dataBuffer, out dataOut);

                if (packets != null)
                {
                    if (packets.Count > 0)
                    {
                        for (int i = 0; i < packets.Count; i++)
                        {
                            string response = packets[i]; 
                            if (response.Contains("QN="))
                            {
                                string[] strSpl = System.Text.RegularExpressions.Regex.Split(response, "QN=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                if (strSpl.Length > 1)
                                {
                                    try
                                    {
                                        string[] parts = strSpl[1].Split(';');
                                        if (parts.Length > 0)
                                        {
                                            string fileNameQn = parts[0];
                                            string contentFromFile = string.Empty;
                                            string resPath = string.Format("{0}Redis\\WaitResp\\{1}.log", AppDomain.CurrentDomain.BaseDirectory, fileNameQn);
                                            string resDir = Path.GetFullPath(string.Format("{0}Redis\\WaitResp", AppDomain.CurrentDomain.BaseDirectory));
                                            // Rejects a QN that would resolve outside WaitResp,
                                            // such as one containing "..\" or '\'. The full paths
                                            // are compared ignoring case.
                                            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(resPath)), resDir, StringComparison.OrdinalIgnoreCase))
                                            {
                                                ExceptionLogger.Write("textQN不正确，回应报文：" + response);
                                                continue;
                                            }
                                            try
                                            {
                                                // If the file is missing, content stays empty. That
                                                // falls through to the format error log and to a
                                                // delete of a path that does not exist.
                                                if (File.Exists(resPath))
                                                {
                                                    using (StreamReader sr = new StreamReader(resPath))//使用档案IO来进行缓存，确保发送和回应期间无论是否断连，都将被缓存至文件
                                                    {
                                                        contentFromFile = sr.ReadToEnd();
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                ExceptionLogger.Write("text读取文件失败" + e.ToString());
                                                continue;
                                            }
                                            if (contentFromFile == null)
                                            {
                                                ExceptionLogger.Write("text获取出错redis_IsSendDB：" + fileNameQn);
                                                continue;
                                            }

                                            string[] LogMsg = contentFromFile.Split('>');
                                            if (LogMsg.Length == 3)
                                            {
                                                // For example, WaitResp\abc.log holding
                                                // "host:9000>..." maps to
                                                // SendOver\host-9000\abc.log.
                                                string sPath = resPath.Replace("WaitResp", "SendOver\\" + LogMsg[0].Replace(":", "-"));
                                                if (!Directory.Exists(Path.GetDirectoryName(sPath)))
                                                {
                                                    Directory.CreateDirectory(Path.GetDirectoryName(sPath));
                                                }
                                                if (SaveTransFile == "true")
                                                {
                                                    File.Copy(resPath, sPath, true);
                                                }
                                            }
                                            else
                                            {
                                                ExceptionLogger.Write("text格式不正确，无法缓存至成功列表：" + contentFromFile);
                                            }

                                            // The file is deleted whether or not its format was
                                            // valid, so any reply carrying this QN stops its
                                            // resends.
                                            File.Delete(resPath);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ExceptionLogger.Write("text更新Redis失败" + strSpl[1] + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                ExceptionLogger.Write("text接受回应异常：" + ex.Message);
            }
        }


        public void Dispose()
        {
            try
            {
                // Disposes each cached client. The catch rethrows, so the first failure reaches
                // the caller and skips the remaining clients.
                foreach (RedisTransmitClient rt in TCDic.Values)
                {
                    rt.Dispose();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
