/*
 * Buffers packet text for one device, identified by MN and ServerIdentity. Each instance gets its
 * own cache of 1000 and its own 60-second timer. Entries are written to an hourly file
 * yyyyMMddHH.log in a per-device folder when a push would fill the cache, and on every timer tick.
 * After each write, the file from PackageSaveLimit days earlier at the same hour is deleted. A
 * PackageSavePath containing ':' is used as given. Otherwise it is joined under the application
 * base directory. All cache access goes through _SyncRoot, which Push, Save and the timer share.
 */
using Quavolix.Communicate.Config.Entity;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Common.File;
using Quavolix.Communicate.Config;

namespace Quavolix.Communicate.Component.Log
{
    public class PackageCache
    {
        private string _MN;
        private string _ServerIdentity;

        public string MN
        {
            get
            {
                return _MN;
            }

            set
            {
                _MN = value;
            }
        }

        public string ServerIdentity
        {
            get
            {
                return _ServerIdentity;
            }

            set
            {
                _ServerIdentity = value;
            }
        }

        private object _SyncRoot = new object();

        /// <summary>
        /// Read once per process when the class is first used, and shared by every device cache.
        /// </summary>
        private static LogInfo _LogInfo = ConfigManager.GetServerConfig().LogInfos;
        /// <summary>
        /// Initial size of every device cache, and the capacity Push compares against.
        /// </summary>
        private static int Amount = 1000;
        /// <summary>
        /// Timer due time and period in milliseconds, meaning 60 seconds.
        /// </summary>
        private static int TimeOut = 60000;

        /// <summary>
        /// The field initializer runs before the constructor body, so the cache exists before the
        /// timer can fire.
        /// </summary>
        private StringBuffer _Cache = ApplyCache();

        private Timer _Calculagraph = null;

        public PackageCache()
        {
            // The timer starts here, so every constructed instance keeps writing every minute
            // until Dispose is called.
            _Calculagraph = new Timer(new TimerCallback(CalculagraphCallBack), null, TimeOut, TimeOut);
        }

        public void Push(StringBuffer data)
        {
            // Push has no null check on data. A null batch throws, which CommunicateLogger.Write
            // swallows.
            lock (_SyncRoot)
            {
                //若写入大于存储大小则储存
                if (!(_Cache.Count + data.Count < _Cache.Capacity))
                {
                    // The flush happens when the combined count would reach capacity, not only
                    // exceed it. For example, 995 held plus 10 new gives 1005, which is not below
                    // 1000, so the 995 are saved before the 10 are added.
                    Save();
                }
                _Cache.Push(data);
            }
        }

        private void CalculagraphCallBack(object stateInfo)
        {
            lock (_SyncRoot)
            {
                // This runs on the timer thread, where a throw would end the process.
                try
                {
                    Save();
                }
                catch (Exception ex)
                {
                    // A failed timed save is logged and the cache keeps its entries. The timer
                    // keeps running, so the next tick retries.
                    ExceptionLogger.Write(ex.Message);
                }
            }
        }

        /// <summary>
        /// Public so callers can flush on demand. It takes the same lock as Push, so a flush never
        /// sees a half-pushed batch.
        /// </summary>
        public void Save()
        {
            lock (_SyncRoot)
            {
                // _Save itself takes no lock and depends on its callers holding _SyncRoot.
                _Save(_Cache);
            }
        }

        private void _Save(StringBuffer cache)
        {
            if (!(cache.Count > 0))
            {
                return;
            }

            string path;
            // A ':' is taken as a drive-rooted path. Anything else counts as relative to
            // AppDomain.CurrentDomain.BaseDirectory.
            if (_LogInfo.PackageSavePath.Contains(":"))
            {
                path = Path.Combine(_LogInfo.PackageSavePath, GetDeviceFolderName(MN, ServerIdentity));
            }
            else
            {
                path = Path.Combine(string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, _LogInfo.PackageSavePath), GetDeviceFolderName(MN, ServerIdentity));
            }
            // Files are named only by the hour, so entries flushed within the same hour go to the
            // same file in the device folder.
            string filename = string.Format("{0}.log", DateTime.Now.ToString("yyyyMMddHH"));

            CacheWriter.Write(path, filename, cache, true);

            // Cleanup runs after every successful write, not just on timer ticks. A deletion error
            // is rethrown from here.
            delLogFile(MN, ServerIdentity);
        }

        private void delLogFile(string MN, string ServerIdentity)
        {
            lock (_SyncRoot)
            {
                string filepath;
                try
                {
                    if (_LogInfo.PackageSavePath.Contains(":"))
                    {
                        filepath = Path.Combine(_LogInfo.PackageSavePath, GetDeviceFolderName(MN, ServerIdentity));
                    }
                    else
                    {
                        filepath = Path.Combine(string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, _LogInfo.PackageSavePath), GetDeviceFolderName(MN, ServerIdentity));
                    }
                    string fullPath;
                    // With PackageSaveLimit 15, the file for this same hour fifteen days earlier
                    // is targeted. Files for other hours are left until a write happens during
                    // their matching hour.
                    fullPath = string.Format(@"{0}\{1}.log", filepath, DateTime.Now.AddDays(-_LogInfo.PackageSaveLimit).ToString("yyyyMMddHH"));
                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                    }
                }
                catch (Exception)
                {

                    // The rethrow carries the error up through Save. From the timer it ends in
                    // ExceptionLogger. From Push it ends in CommunicateLogger.Write's empty catch.
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces each character that is not allowed in a file name with '_'. For example, MN
        /// "A/1" and identity "srv" give the folder "A_1_srv".
        /// </summary>
        private static string GetDeviceFolderName(string mn, string serverIdentity)
        {
            string name = string.Format("{0}_{1}", mn, serverIdentity);
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        private static StringBuffer ApplyCache()
        {
            return new StringBuffer(Amount);
        }

        /// <summary>
        /// Only the timer is stopped here. Save is not called, so entries still in the cache are
        /// not written by Dispose.
        /// </summary>
        public void Dispose()
        {
            if (_Calculagraph != null)
            {
                try
                {
                    _Calculagraph.Change(Timeout.Infinite, Timeout.Infinite);
                    _Calculagraph.Dispose();
                    _Calculagraph = null;
                }
                catch { }
            }
        }
    }
}
