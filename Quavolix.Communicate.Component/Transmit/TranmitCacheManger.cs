/*
 * Spills packet queues to cache files and loads them back for sending. SaveQueue drains a queue
 * line by line into a named file under the configured cache directory, and GetQueue reads such a
 * file back into a new queue in file order. DelQueue removes the file once its packets are sent.
 * GetFileList returns the cache file names oldest first, and Read loads a file line by line into a
 * StringBuffer whose capacity is the configured cache count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quavolix.Communicate.Common.Buffer;

namespace Quavolix.Communicate.Component.Transmit
{
    /// <summary>
    /// 数据出队，队列转发到文件
    /// 数据队列入队，文件转发到队列
    /// </summary>
    public class TranmitCacheManger
    {
        /// <summary>
        /// Loaded once per process; CachePath is joined directly after the application base
        /// directory, and CacheCount sizes the read buffer.
        /// </summary>
        private static Config.TransmitConfig tc = Config.ConfigManager.GetTransmitConfig();

        /// <summary>
        /// 文件比较
        /// </summary>
        public class FileComparer : System.Collections.IComparer
        {
            /// <summary>
            /// Orders files by ascending creation time, so sorting puts the oldest cache file
            /// first.
            /// </summary>
            public int Compare(object o1, object o2)
            {
                System.IO.FileInfo fi1 = o1 as System.IO.FileInfo;
                System.IO.FileInfo fi2 = o2 as System.IO.FileInfo;
                return fi1.CreationTime.CompareTo(fi2.CreationTime);
            }
        }

        /// <summary>
        /// 队列转存
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="fileName"></param>
        public static  void SaveQueue(ConcurrentQueue<string> queue,string fileName)
        {
            string strPath = string.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, tc.CachePath);
            try
            {
            while (true)
            {
                // The sender may drain the same queue: each packet is written and dequeued under
                // the queue's lock, so it is saved or sent once.
                lock (queue)
                {
                    // The loop ends once the queue is empty, so an empty queue writes nothing.
                    if (queue.Count <= 0)
                    {
                        break;
                    }
                    else
                    {
                        string p;
                        // Peek, write, then dequeue: if the write throws, the packet stays at the
                        // head of the queue and the exception reaches the caller.
                        queue.TryPeek(out p);
                        Common.File.CacheWriter.Write(strPath, fileName, string.Format("{0}",p) );
                        queue.TryDequeue(out p);
                    }
                }
            }
            }
            catch (System.IO.IOException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            { throw ex; }
        }

        /// <summary>
        /// 文件转队列
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static ConcurrentQueue<string> GetQueue(string fileName)
        {
            string strPath = string.Format("{0}{1}\\{2}", AppDomain.CurrentDomain.BaseDirectory, tc.CachePath,fileName);
            ConcurrentQueue<string> cqueue = new ConcurrentQueue<string>();
            // A missing file yields an empty buffer, so the returned queue is empty rather than
            // null.
            StringBuffer lines = Read(strPath, tc.CacheCount);
            if (lines != null && lines.Count > 0)
            {
                for (int i = 0; i < lines.Count;i++ )
                {
                    cqueue.Enqueue(lines[i]);
                }
            }
            return cqueue;
        }

        public static void DelQueue(string fileName)
        {
            try
            {
                string strPath = string.Format("{0}{1}\\{2}", AppDomain.CurrentDomain.BaseDirectory, tc.CachePath, fileName);
                // A failure is rethrown, so in the sending loop the file name is not dequeued and
                // the file is retried later.
                Common.File.CacheWriter.DelFile(strPath);
            }
            catch (Exception)
            {               
                throw;
            }
        }

        /// <summary>
        /// 按照时间顺序、获取缓存的文件列表
        /// </summary>
        /// <returns></returns>
        public static List<string> GetFileList()
        {
            string strdir = string.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, tc.CachePath);
            // Returns null, not an empty list, when the cache directory does not exist.
            if (!System.IO.Directory.Exists(strdir))
            {
                return null;
            }
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(strdir);
            System.IO.FileInfo[] filelist =  dir.GetFiles();
             FileComparer FComparer = new FileComparer();
             Array.Sort(filelist,FComparer);
            if (filelist != null)
            {
               List<string> Files = new List<string>();
                foreach (System.IO.FileInfo file in filelist)
                {
                    Files.Add(file.Name);
                }
                return Files;
            }
            return null;
        }


        /// <summary>
        /// 读取文件报文到队列
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="count"></param>
        public static StringBuffer Read(string strFileName, int count)
        {
            // The buffer is created with the given capacity, and every line of the file is pushed
            // in file order.
            StringBuffer strbuffer = new StringBuffer(count);
            if (!System.IO.File.Exists(strFileName))
            {
                return strbuffer;
            }
            using (System.IO.StreamReader sr = new System.IO.StreamReader(strFileName))
            {

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    strbuffer.Push(line);
                }
            }
            return strbuffer;
        }
    }
}
