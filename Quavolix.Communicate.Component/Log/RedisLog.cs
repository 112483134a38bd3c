/*
 * Writes pending messages to files under Redis in the application base directory, in one folder
 * per ip-port pair. WriteRedis appends to WaitSend\ip-port\QN.log, so every message with the same
 * QN collects in one file. WriteRedisRespons always writes a new WaitResp\ip-port\GUID.log file.
 * Both methods share one static lock, so all file writes from this class run one at a time. Write
 * failures are reported through ExceptionLogger rather than thrown.
 */
using System;
using System.Linq;
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Common.File;

namespace Quavolix.Communicate.Component.Log
{
    public class RedisLog
    {
        private static string _LogFile = string.Empty;
        private static object _LogLock = new object();


        public static void WriteRedis(string message,string ip,string port,string QN)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            // The directory is created before the lock is taken. CreateDirectory does nothing if
            // the folder already exists, so two threads racing here both succeed.
            if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"Redis\WaitSend\" + ip + "-" + port))
            {
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"Redis\WaitSend\" + ip + "-" + port);
            }
            // The file path is built from the raw ip, port and QN, so each distinct QN gets its
            // own file in that folder.
            string _LogFile=string.Format(@"{0}Redis\WaitSend\{1}-{2}\{3}.log", AppDomain.CurrentDomain.BaseDirectory, ip, port, QN);
            lock (_LogLock)
            {
                try
                {
                    CacheWriter.Append(_LogFile, message);
                }
                catch (Exception ex)
                {
                    // The logged text includes the full message, so a failed write can still be
                    // recovered from the exception log.
                    ExceptionLogger.Write("待发送报文写文件失败" + ex.Message + message);
                }
            }
        }

        public static void WriteRedisRespons(string message, string ip, string port)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"Redis\WaitResp\" + ip + "-" + port))
            {
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"Redis\WaitResp\" + ip + "-" + port);
            }
            // A fresh GUID per call means responses never append to one another. Each call leaves
            // one new file.
            string _LogFile = string.Format(@"{0}Redis\WaitResp\{1}-{2}\{3}.log", AppDomain.CurrentDomain.BaseDirectory, ip, port,Guid.NewGuid().ToString());
            // This is the same lock WriteRedis uses, so response and send writes never run at the
            // same time.
            lock (_LogLock)
            {
                try
                {
                    CacheWriter.Append(_LogFile, message);
                }
                catch (Exception ex)
                {
                    // Failures are logged with the message text and not rethrown, so callers are
                    // never told the write was lost.
                    ExceptionLogger.Write("待发送报文写文件失败" + ex.Message + message);
                }
            }
        }
    }
}
