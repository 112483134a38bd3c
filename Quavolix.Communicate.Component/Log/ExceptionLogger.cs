/*
 * Collects timestamped exception messages in a 20-entry static cache and appends them to an hourly
 * file, Log\ExceptionLogger plus yyyyMMddHH plus .log, under the base directory. A flush happens
 * when Write finds the cache full, and every 3 seconds from a timer started by the static
 * constructor. That timer callback also deletes the file dated LogSaveLimit days back at the
 * current hour. Other loggers in this folder, such as PackageCache and RedisLog, report their own
 * failures here.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Common.File;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Config.Entity;

namespace Quavolix.Communicate.Component.Log
{
    public class ExceptionLogger
    {
        /// <summary>
        /// Serves as both the initial cache size and the threshold at which Write flushes before
        /// adding.
        /// </summary>
        private const int _CacheCount = 20;
        private static string _LogFile = string.Empty;
        private static object _LogLock = new object();
        private static object _SyncRoot = new object();

        private static LogInfo _LogInfoConfig = ConfigManager.GetServerConfig().LogInfos;

        private static StringBuffer _LogCache = new StringBuffer(_CacheCount);
        private static Timer _Calculagraph = null;
        static ExceptionLogger()
        {
            // Due time and period are both 3000 ms. The timer is created the first time any member
            // of the class is used.
            _Calculagraph = new Timer(new TimerCallback(CalculagraphCallBack), null, 3000, 3000);
        }

        public static void Write(string message)
        {
            // Null or empty messages are ignored, so nothing, not even a timestamp, is logged for
            // them.
            if(string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                lock (_LogLock)
                {
                    // At 20 buffered entries the cache is saved first. The nested lock on _LogLock
                    // inside Save is allowed because Monitor locks are re-entrant on the same
                    // thread.
                    if (!(_LogCache.Count < _CacheCount))
                    {
                        Save();
                    }
                    // The culture-dependent DateTime.Now.ToString() timestamp prefixes each entry,
                    // followed by one space.
                    _LogCache.Push(DateTime.Now.ToString()+" "+ message);
                }
            }
            catch { }
        }


        /// <summary>
        /// Thread-pool timer callbacks may overlap when one runs longer than the 3-second period.
        /// _SyncRoot serialises them, so save and delete never interleave.
        /// </summary>
        private static void CalculagraphCallBack(object stateInfo)
        {
            lock (_SyncRoot)
            {
                Save();
                delLogFile();
            }
        }

        private static void Save()
        {
            lock (_LogLock)
            {
                // An empty cache produces no file at all for that hour.
                if (!(_LogCache.Count > 0))
                {
                    return;
                }
                try
                {
                    string path = string.Format(@"{0}Log", AppDomain.CurrentDomain.BaseDirectory);
                    // Named by the flush time at hour resolution, so a new file starts every hour.
                    string filename = string.Format("ExceptionLogger{0}.log", DateTime.Now.ToString("yyyyMMddHH"));

                    CacheWriter.Append(path, filename, _LogCache);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void delLogFile()
        {
            lock (_LogLock)
            {
                try
                {
                    // Only the single hourly file exactly LogSaveLimit days old is targeted. For
                    // example, with LogSaveLimit 30, the file for this hour thirty days ago is
                    // removed. Any hour during which the timer never fired leaves its old file in
                    // place.
                    string newlogFile = string.Format(@"{0}Log\ExceptionLogger{1}.log", AppDomain.CurrentDomain.BaseDirectory, DateTime.Now.AddDays(-_LogInfoConfig.LogSaveLimit).ToString("yyyyMMddHH"));

                    if (File.Exists(newlogFile))
                    {
                        File.Delete(newlogFile);
                    }
                }
                catch (Exception)
                {
                    // A file that cannot be deleted now is kept; this runs on the timer thread,
                    // where a throw would end the process.
                }
            }
        }
          public void Dispose()
        {
            if (_Calculagraph != null)
            {
                try
                {
                    // Infinite due time and period halt the callbacks before Dispose. The null
                    // check and reset make repeated calls harmless.
                    _Calculagraph.Change(Timeout.Infinite, Timeout.Infinite);
                    _Calculagraph.Dispose();
                    _Calculagraph = null;
                }
                catch { }
            }
        }
    }
}
