/*
 * Hands out one shared CSRedis client per Redis database number, creating it on first request from
 * the "RedisExchangeHosts" connection string with ",defaultDatabase=N" appended, and caching it
 * for every later caller.
 */
using CSRedis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using Quavolix.Communicate.Component.Log;

namespace Quavolix.Communicate.Component.Redis
{
    public class CSRedisHelper
    {
        private static readonly string RedisConnectionString = ConfigurationManager.ConnectionStrings["RedisExchangeHosts"].ConnectionString;
        private static readonly ConcurrentDictionary<int,CSRedisClient> _instance = new ConcurrentDictionary<int, CSRedisClient>();
        private static readonly object Locker = new object();
        private int DbNum { get; set; }
        private CSRedisHelper()
        { }

        public static CSRedisClient Instance(int num)
        {
            // The lock keeps two threads from building two clients for the same number.
            lock (Locker)
            {
                try
                {
                    if (!_instance.ContainsKey(num))
                    {
                        _instance.TryAdd(num, new CSRedisClient(RedisConnectionString+",defaultDatabase="+num));
                        return _instance[num];
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write("Redis客户端创建失败" + ex.Message);
                    // A failed creation is logged and returns null; nothing is cached, so the next
                    // call for that number tries again.
                    return null;
                   
                }
                return _instance[num];
            }

        }


        public string CustomKey;
    }
}
