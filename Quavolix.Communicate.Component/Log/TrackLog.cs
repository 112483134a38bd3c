/*
 * Collects timestamped tracking lines in a 20-entry static cache and appends them to Log\TrackLog
 * plus yyyyMMddHH plus .log under the base directory. A flush happens when Write finds the cache
 * full, and from a 3-second timer started by the static constructor. Each tick also deletes the
 * file LogSaveLimit days old for the current hour. The steps match the other file loggers here,
 * except that Write accepts null and empty messages.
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
    public class TrackLog
    {
        /// <summary>
        /// Initial cache size and the count at which Write saves before pushing.
        /// </summary>
        private const int _CacheCount = 20;
        private static string _LogFile = string.Empty;
        private static object _LogLock = new object();
        private static object _SyncRoot = new object();

        private static LogInfo _LogInfoConfig = ConfigManager.GetServerConfig().LogInfos;

        private static StringBuffer _LogCache = new StringBuffer(_CacheCount);
        private static Timer _Calculagraph = null;
        static TrackLog()
        {
            // Ticks begin 3000 ms after the class is first used and repeat every 3000 ms.
            _Calculagraph = new Timer(new TimerCallback(CalculagraphCallBack), null, 3000, 3000);
        }

        public static void Write(string message)
        {
            // There is no empty-message check. A null or empty message still logs a line holding
            // only the timestamp and a space, because concatenating null yields an empty string.
            try
            {
                lock (_LogLock)
                {
                    // At 20 entries the cache is written out first. Save re-enters _LogLock on the
                    // same thread, which Monitor allows.
                    if (!(_LogCache.Count < _CacheCount))
                    {
                        Save();
                    }
                    _LogCache.Push(DateTime.Now.ToString() + " " + message);
                }
            }
            catch { }
        }


        /// <summary>
        /// _SyncRoot stops overlapping ticks from running save and delete at the same time.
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
                if (!(_LogCache.Count > 0))
                {
                    return;
                }
                try
                {
                    string path = string.Format(@"{0}Log", AppDomain.CurrentDomain.BaseDirectory);
                    // One file per hour, named by the time of the flush.
                    string filename = string.Format("TrackLog{0}.log", DateTime.Now.ToString("yyyyMMddHH"));

                    // Errors are swallowed so neither Write nor the timer thread sees them.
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
                    // Only the exact file for this hour LogSaveLimit days ago is deleted. With a
                    // limit of 10, the file for this hour ten days back goes, and other hours wait
                    // until the timer fires in them.
                    string newlogFile = string.Format(@"{0}Log\TrackLog{1}.log", AppDomain.CurrentDomain.BaseDirectory, DateTime.Now.AddDays(-_LogInfoConfig.LogSaveLimit).ToString("yyyyMMddHH"));

                    if (File.Exists(newlogFile))
                    {
                        File.Delete(newlogFile);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        public void Dispose()
        {
            if (_Calculagraph != null)
            {
                try
                {
                    // Callbacks stop with Infinite before disposal. The null reset makes later
                    // calls skip the block.
                    _Calculagraph.Change(Timeout.Infinite, Timeout.Infinite);
                    _Calculagraph.Dispose();
                    _Calculagraph = null;
                }
                catch { }
            }
        }
    }
}
