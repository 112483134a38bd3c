/*
 * Collects formatted data lines for one ST/CN pair and writes them out as a new text file under
 * the configured save path. A write happens when a push would fill the buffer, and again each time
 * the timer fires. Every path takes _SyncRoot, and Save locks it again inside the callback, which
 * Monitor allows because it is re-entrant. Dispose stops the timer without writing what is still
 * buffered.
 */
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Common.File;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Config.Entity;
using System;
using System.Threading;

namespace Quavolix.Communicate.Component.Data
{
	public class DataCache : IDisposable
	{
		private static DataStore _DataStoreConfig = ConfigManager.GetServerConfig().StoreConfig;

		private static int Amount = _DataStoreConfig.PacketAmount;

		/// <summary>
		/// The configured timeout is in seconds and the Timer needs milliseconds, so 30 becomes
		/// 30000.
		/// </summary>
		private static int TimeOut = _DataStoreConfig.CacheTimeout * 1000;

		private object _SyncRoot = new object();

		private StringBuffer _Cache = ApplyCache();

		private Timer _Calculagraph = null;

		private string _ST;

		private string _CN;

		public string ST
		{
			get => _ST;
			set => _ST = value;
		}

		public string CN
		{
			get => _CN;
			set => _CN = value;
		}

		public DataCache()
		{
			// The timer first fires after TimeOut and then every TimeOut.
			_Calculagraph = new Timer(CalculagraphCallBack, null, TimeOut, TimeOut);
		}

		public void Push(StringBuffer data)
		{
			lock (_SyncRoot)
			{
				// With capacity 100, count 95 and 10 incoming lines, the buffer is saved before
				// the push.
				if (_Cache.Count + data.Count >= _Cache.Capacity)
				{
					Save();
				}
				_Cache.Push(data);
			}
		}

		private void CalculagraphCallBack(object stateInfo)
		{
			lock (_SyncRoot)
			{
				Save();
			}
		}

		public void Save()
		{
			lock (_SyncRoot)
			{
				_Save(_Cache);
			}
		}

		private void _Save(StringBuffer cache)
		{
			// An empty buffer writes no file.
			if (cache.Count <= 0)
			{
				return;
			}
			try
			{
				string baseFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _DataStoreConfig.SavePath));
				// The ST_CN folder name comes from session values, so the resolved path is checked
				// against the save folder.
				string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFolder, $"{ST}_{CN}"));
				// The trailing separator stops a sibling folder such as "data2" from matching the
				// prefix "data".
				string basePrefix = baseFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
				if (!path.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException("Cache folder lies outside the save path: " + path);
				}
				// A new GUID name for each save means earlier files are never overwritten.
				string fileName = $"{Guid.NewGuid()}.txt";
				CacheWriter.Write(path, fileName, cache);
			}
			catch (Exception ex)
			{
				// Failures while logging are swallowed, so neither a timer callback nor a push
				// throws here.
				try
				{
					ExceptionLogger.Write(ex.Message);
					if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.BaseDirectory))
					{
						ExceptionLogger.Write(ex.Message + "BaseDirectory" + AppDomain.CurrentDomain.BaseDirectory);
					}
					if (!string.IsNullOrEmpty(_DataStoreConfig.SavePath))
					{
						ExceptionLogger.Write(ex.Message + "_DataStoreConfig.SavePath" + _DataStoreConfig.SavePath);
					}
					if (!string.IsNullOrEmpty(ST) && !string.IsNullOrEmpty(CN))
					{
						ExceptionLogger.Write(ex.Message + "st:" + ST + "  cn:" + CN);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		private static StringBuffer ApplyCache()
		{
			// Every buffer holds the configured PacketAmount lines.
			return new StringBuffer(Amount);
		}

		public void Dispose()
		{
			if (_Calculagraph == null)
			{
				return;
			}
			try
			{
				_Calculagraph.Change(Timeout.Infinite, Timeout.Infinite);
				_Calculagraph.Dispose();
				_Calculagraph = null;
			}
			catch
			{
			}
		}
	}
}
