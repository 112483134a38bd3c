/*
 * Fixed-capacity byte array that collects appended bytes, chars, UTF-8 strings or object text at
 * its end, cuts ranges out of it, and decodes the stored prefix back to UTF-8 text. Every member
 * takes the same lock object. Overloads that call other overloads re-enter that lock, which
 * Monitor allows on the same thread. Removed regions are refilled from a second array cloned from
 * the new, zero-filled data array, so freed slots read as zero. No member ever grows the array,
 * and appends that do not fit are dropped.
 */
using System;
using System.Text;

namespace Quavolix.Communicate.Common.Buffer
{
    public class ByteBuffer
    {
        /// <summary>
        /// Set once in the constructor; no member changes it.
        /// </summary>
        private int _Capacity;
        /// <summary>
        /// 数据长度
        /// </summary>
        public int Length { get { return _Length; } }

        /// <summary>
        /// 最大数据容器
        /// </summary>
        public int Capacity { get { return _Capacity; } }

        private int _Length = 0;
        private byte[] _Data = null;
        /// <summary>
        /// Never written after the constructor, so it stays all zeros and is the source for
        /// resetting freed slots.
        /// </summary>
        private byte[] _DataTemp = null;
        private object _SyncRoot = new object();

        public ByteBuffer(int capacity)
        {
            _Capacity = capacity;
            _Data = new byte[capacity];
            _DataTemp = (byte[])_Data.Clone();
        }


        /// <summary>
        /// 添加字符
        /// </summary>
        /// <param name="value"></param>
        public void Append(char value)
        {
            lock (_SyncRoot)
            {
                if (_Length < _Capacity)
                {
                    // Convert.ToByte throws OverflowException for a char above 255, so only chars
                    // in the range 0–255 can be stored this way.
                    _Data[_Length++] = Convert.ToByte(value);
                }
            }
        }

        /// <summary>
        /// 添加数据
        /// </summary>
        /// <param name="value"></param>
        /// <param name="startIndex">数据开始索引</param>
        /// <param name="length">数据长度</param> 
        public void Append(byte[] value, int startIndex, int length)
        {
            lock (_SyncRoot)
            {
                // All or nothing: if the whole range does not fit, nothing is copied and no error
                // is raised.
                if (_Length + length <= _Capacity)
                {
                    System.Buffer.BlockCopy(value, startIndex, _Data, _Length, length);
                    _Length += length;
                }
            }
        }
        /// <summary>
        /// 添加数据
        /// </summary>
        /// <param name="value"></param>
        public void Append(string value)
        {
            lock (_SyncRoot)
            {
                // The string is encoded before the size check, so a character counts for its UTF-8
                // length; for example, "é" takes two bytes.
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                Append(bytes, 0, bytes.Length);
            }
        }
        /// <summary>
        /// 添加数据
        /// </summary>
        /// <param name="value"></param>
        public void Append(object value)
        {
            lock (_SyncRoot)
            {
                // Goes through the string overload, so the text is stored as UTF-8.
                Append(value.ToString());
            }
        }


        /// <summary>
        /// 从指定位置开始删除指定长度的字节
        /// </summary>
        /// <param name="startIndex">指定开始位置</param>
        /// <param name="length">要删除的长度</param>
        public void Remove(int startIndex, int length)
        {
            lock (_SyncRoot)
            {
                if (startIndex > _Length || startIndex < 0)
                {
                    return;
                }
                // A range that runs past the end of the array becomes a cut from startIndex to the
                // end.
                if (startIndex + length > _Capacity)
                {
                    Remove(startIndex);
                    return;
                }

                // Shifts everything after the cut left by length, up to Capacity rather than
                // Length, then zeroes the last length slots. Example: with Capacity 8, Length 5
                // and Remove(1, 2), srcIndex is 3, writeLength is 5 and destIndex is 6, so bytes
                // 3–7 move to 1–5, slots 6–7 are zeroed and Length becomes 3.
                int srcIndex = startIndex + length;
                int writeLength = _Capacity - startIndex - length;
                int destIndex = _Capacity - length;
                System.Buffer.BlockCopy(_Data, srcIndex, _Data, startIndex, writeLength);
                System.Buffer.BlockCopy(_DataTemp, destIndex, _Data, destIndex, length);

                _Length -= length;
                // Reached when length exceeds Length; the count is then clamped to zero.
                if (_Length < 0)
                {
                    _Length = 0;
                }
            }
        }
        /// <summary>
        /// 从指定位置开始删除直到尾部的字节
        /// </summary>
        /// <param name="startIndex">指定开始位置</param>
        public void Remove(int startIndex)
        {
            lock (_SyncRoot)
            {
                if (startIndex > _Length || startIndex < 0)
                {
                    return;
                }
                // Zeroes from startIndex to the end of the array, not just to Length, and
                // truncates the count there.
                int length = _Capacity - startIndex;
                System.Buffer.BlockCopy(_DataTemp, startIndex, _Data, startIndex, length);
                _Length = startIndex;
            }
        }

        /// <summary>
        /// 清空所有数据
        /// </summary>
        public void Clear()
        {
            lock (_SyncRoot)
            {
                // Zeroes only the first Length bytes, then empties the buffer.
                System.Buffer.BlockCopy(_DataTemp, 0, _Data, 0, _Length);
                _Length = 0;
            }
        }
        /// <summary>
        /// 将数组数据写入字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            lock (_SyncRoot)
            {
                // Also resets a negative count to zero.
                if (_Length <= 0)
                {
                    _Length = 0;
                    return string.Empty;
                }
                return Encoding.UTF8.GetString(_Data, 0, _Length);
            }
        }
        /// <summary>
        /// 获取字符串
        /// </summary>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public string GetString(int index, int count)
        {
            lock (_SyncRoot)
            {
                // index and count address the whole array, not only the first Length bytes.
                return Encoding.UTF8.GetString(_Data, index, count);
            }
        }
    }
}
