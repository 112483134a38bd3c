/*
 * Static helpers that write strings, or the contents of a StringBuffer, to text files encoded as
 * GBK, one line per item. Overloads that take a directory create it if it is missing and skip the
 * write entirely when that fails. They then join the directory and file name with a backslash. The
 * StringBuffer overloads hold the buffer's SyncRoot while they write its items and then clear it,
 * so pushes made during the write wait for it. Whether a call overwrites or appends depends on the
 * overload, not on its name.
 */
using Quavolix.Communicate.Common.Buffer;
using System;
using System.IO;
using System.Text;

namespace Quavolix.Communicate.Common.File
{
    public class CacheWriter
    {
        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="data"></param>
        public static void Write(string strFileName, StringBuffer data)
        {
            // append: false truncates an existing file, so only this buffer's items remain in it.
            using (StreamWriter sw = new StreamWriter(strFileName, false, Encoding.GetEncoding("GBK")))
            {
                // Takes the buffer's own lock, so a concurrent Push waits until the written items
                // are cleared.
                lock (data.SyncRoot)
                {
                    for (int i = 0; i < data.Count; i++)
                    {
                        // Null items are skipped here, while the Append overloads write them as empty
                        // lines.
                        if (data[i] != null)
                        {
                            sw.WriteLine(data[i]);
                        }
                    }
                    // Clearing inside the lock means no push can slip in between writing and
                    // clearing and be lost.
                    data.Clear();
                }
            }
        }
        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="data"></param>
        public static void Write(string sPath, string strFileName, StringBuffer data)
        {
            // If the directory cannot be created, this call does nothing and reports nothing.
            if (CheckDirectoryPath(sPath))
            {
                Write(String.Format(@"{0}\{1}", sPath, strFileName), data);
            }
        }

        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="data"></param>
        /// <param name="writeDateTime">是否先写入当前时间</param>
        public static void Write(string sPath, string strFileName, StringBuffer data, bool writeDateTime)
        {
            // Despite the name, both steps append to the file. The optional timestamp, formatted
            // as yyyyMMdd HH:mm:ss, is written as its own line before the items, in a separate
            // open of the file.
            if (CheckDirectoryPath(sPath))
            {
                if (writeDateTime)
                {
                    Append(String.Format(@"{0}\{1}", sPath, strFileName), DateTime.Now.ToString("yyyyMMdd HH:mm:ss"));
                }
                Append(String.Format(@"{0}\{1}", sPath, strFileName), data);
            }
        }


        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="data"></param>
        public static void Write(string strFileName, string data)
        {
            // Overwrites the file with a single line.
            using (StreamWriter sw = new StreamWriter(strFileName, false, Encoding.GetEncoding("GBK")))
            {
                sw.WriteLine(data);
            }
        }
        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="data"></param>
        public static void Write(string path, string strFileName, string data)
        {
            if (CheckDirectoryPath(path))
            {
                string fileName = String.Format(@"{0}\{1}", path, strFileName);
                // Unlike the single-path string overload, this one appends.
                using (StreamWriter sw = new StreamWriter(fileName, true, Encoding.GetEncoding("GBK")))
                {
                    sw.WriteLine(data);
                }
            }
        }

        /// <summary>
        /// 添加文件
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="data"></param>
        public static void Append(string strFileName, string data)
        {
            using (StreamWriter sw = new StreamWriter(strFileName, true, Encoding.GetEncoding("GBK")))
            {
                sw.WriteLine(data);

            }
        }


        /// <summary>
        /// 添加文件
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="data"></param>
        public static void Append(string sPath, string strFileName, StringBuffer data)
        {
            if (CheckDirectoryPath(sPath))
            {
                // The lock statement is the body of the using statement, so the file is opened
                // before the lock is taken and stays open for the whole locked loop.
                using (StreamWriter sw = new StreamWriter(String.Format(@"{0}\{1}", sPath, strFileName), true, Encoding.GetEncoding("GBK")))
                lock (data.SyncRoot)
                {
                    for (int i = 0; i < data.Count; i++)
                    {
                        sw.WriteLine(data[i]);
                    }
                    data.Clear();
                }
            }
        }
        /// <summary>
        /// 添加文件
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="data"></param>
        public static void Append(string strFileName, StringBuffer data)
        {
            using (StreamWriter sw = new StreamWriter(strFileName, true, Encoding.GetEncoding("GBK")))
            {
                lock (data.SyncRoot)
                {
                    for (int i = 0; i < data.Count; i++)
                    {
                        sw.WriteLine(data[i]);
                    }
                    data.Clear();
                }
            }
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="path"></param>
        public static void DelFile(string path)
        {
            try
            {
                // A missing file is not an error, and any failure to delete reaches the caller
                // unchanged.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// 检查目录是否存在
        /// </summary>
        /// <param name="sPath"></param>
        /// <returns></returns>
        private static bool CheckDirectoryPath(string sPath)
        {
            try
            {
                // Returns true when the directory already exists or was just created; any
                // exception, such as an invalid path or missing permission, becomes false.
                if (!System.IO.Directory.Exists(sPath))
                {
                    System.IO.Directory.CreateDirectory(sPath);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
