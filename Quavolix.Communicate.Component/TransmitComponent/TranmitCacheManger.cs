/*
 * Persists forward packets as text cache files in the configured cache directory under the
 * application base directory. SaveQueue drains a queue into a named file, one packet per write.
 * GetQueue reads a file back into a new queue through a StringBuffer sized by the configured
 * CacheCount. GetFileList returns the names that callers pass back to GetQueue and DelQueue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Common.File;
using Quavolix.Communicate.Config;

namespace Quavolix.Communicate.Component.TransmitComponent
{
    public class TranmitCacheManger
    {
        /// <summary>
        /// Read once when the type initializes. Every path below is built from its CachePath.
        /// </summary>
        static TransmitConfig tc = ConfigManager.GetTransmitConfig();
        /// <summary>
        /// 保存队列
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="fileName"></param>
        public static void SaveQueue(ConcurrentQueue<string> queue, string fileName)
        {
            // The base directory and CachePath are joined with no separator. SaveQueue passes the
            // directory and the file name to CacheWriter separately, while GetQueue and DelQueue
            // join them with a backslash.
            string path = String.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, tc.CachePath);
            try
            {
                while (true)
                {
                    //发送线程可能同时取同一队列：每包在队列锁内写入并出队，只保存或只发送一次
                    lock (queue)
                    {
                        // An empty queue ends the loop, so an empty queue writes nothing.
                        if (queue.Count <= 0)

                        { break; }

                        string str;


                        // Peeking before the write and dequeuing after it means a packet whose
                        // write throws stays in the queue.
                        queue.TryPeek(out str);

                        #region 写入缓冲
                        CacheWriter.Write(path, fileName, String.Format("{0}", str));
                        #endregion

                        queue.TryDequeue(out str);
                    }
                }
            }
            catch (IOException ex)
            {
                // Rethrown to the caller. Packets already written have left the queue, and the
                // failing one is still at its head.
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 获取队列
        /// </summary>
        /// <param name="fileName">文件名称</param>
        /// <returns></returns>
        public static ConcurrentQueue<String> GetQueue(string fileName)
        {
            string path = String.Format("{0}{1}\\{2}", AppDomain.CurrentDomain.BaseDirectory, tc.CachePath, fileName);
            ConcurrentQueue<String> queue = new ConcurrentQueue<string>();

            // A missing file gives an empty buffer, so the result is an empty queue, not null.
            StringBuffer result = Read(path, tc.CacheCount);

            if (result != null && result.Count > 0)
            {
                // Copies lines in buffer index order.
                for (int index = 0; index < result.Count; index++)
                {
                    queue.Enqueue(result[index]);
                }
            }
            return queue;
        }

        public static void DelQueue(string fileName)
        {
            try
            {
                string filePath = String.Format("{0}{1}\\{2}", AppDomain.CurrentDomain.BaseDirectory, tc.CachePath, fileName);

                CacheWriter.DelFile(filePath);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取文件列表
        /// </summary>
        /// <returns></returns>
        public static List<String> GetFileList()
        {
            String path = String.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, tc.CachePath);

            // A missing directory returns null, while an existing empty directory returns an empty
            // list.
            if (!Directory.Exists(path))
            {
                return null;
            }

            DirectoryInfo dirInfo = new DirectoryInfo(path);

            FileInfo[] files = dirInfo.GetFiles();

            if (files != null)
            {

                #region 返回缓存文件列表
                List<String> _List = new List<string>();

                foreach (var file in files)
                {
                    // Only bare names are returned. Callers rebuild full paths with the cache
                    // directory.
                    _List.Add(file.Name);
                }
                return _List;
                #endregion
            }

            return null;
        }

        /// <summary>
        /// 读取缓冲文件
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        public static StringBuffer Read(String strFileName, int count)
        {
            // The buffer size comes from the caller. GetQueue passes CacheCount.
            StringBuffer _StringBuffer = new StringBuffer(count);
            if (!File.Exists(strFileName))
            {
                return _StringBuffer;
            }

            //提取文件
            using (StreamReader sr = new StreamReader(strFileName))
            {
                string line = sr.ReadLine();//逐行读取
                while (line != null)
                {
                    // Every line is pushed, including empty ones.
                    _StringBuffer.Push(line);
                    line = sr.ReadLine();//逐行读取
                }
            }

            return _StringBuffer;
        }
    }
}
