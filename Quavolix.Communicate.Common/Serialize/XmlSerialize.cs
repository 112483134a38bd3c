/*
 * Saves an object of type T to an XML file with XmlSerializer and reads it back, resolving the
 * file name against the application base directory. Both methods swallow every exception. A failed
 * save gives the caller no sign of failure, and a failed load returns default(T), which is null
 * for reference types.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Quavolix.Communicate.Common.Serialize
{
    public class XmlSerialize<T>
    {
        /// <summary>
        /// 序列化对象
        /// </summary>
        /// <param name="strFile"></param>
        /// <param name="t"></param>
        public static void Serialize(string strFile, T t)
        {
            try
            {
                strFile = String.Format("{0}\\{1}", AppDomain.CurrentDomain.BaseDirectory, strFile);
                // FileMode.Create replaces the contents of an existing file.
                using (FileStream wts = new FileStream(strFile, FileMode.Create))
                {
                    XmlSerializer formatter = new XmlSerializer(typeof(T));
                    formatter.Serialize(wts, t);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 反序列化对象
        /// </summary>
        /// <param name="strFile"></param>
        public static T DeSerialize(string strFile)
        {
            T t = default(T);
            try
            {
                strFile = String.Format("{0}\\{1}", AppDomain.CurrentDomain.BaseDirectory, strFile);
                using (FileStream fs = new FileStream(strFile, FileMode.Open))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(T));
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // Rejects documents that contain a DTD and resolves no external resources, so
                    // only the file itself is parsed.
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(fs, settings))
                    {
                        t = (T)xs.Deserialize(reader);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Still default(T) if opening, parsing or casting failed.
            return t;
        }
    }
}
