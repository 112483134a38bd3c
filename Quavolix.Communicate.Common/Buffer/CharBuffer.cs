/*
 * Same design as the byte buffer, but over chars: a fixed-capacity char array that collects
 * appended chars and strings at its end, cuts ranges out by shifting the tail left, and returns
 * the stored prefix as a string. A zero-filled clone of the array supplies '\0' for every freed
 * slot. One lock object guards the array, and the string overload reaches it through the
 * char-array overload. The Remove overloads re-enter that lock on the same thread. Appends that
 * would exceed the capacity are discarded whole.
 */
using System;

namespace Quavolix.Communicate.Common.Buffer
{
    /// <summary>
    /// 用于保存Socket数据的字符缓冲区
    /// </summary>
    public class CharBuffer
    {
        private int _Capacity;
        //数据长度
        public int Length { get { return _Length; } }
        //最大缓冲区
        public int Capacity { get { return _Capacity; } }
        //实际缓冲区数据长度
        private int _Length = 0;
        //数据缓冲区
        private char[] _Data = null;
        /// <summary>
        /// Only read after construction, so it stays filled with '\0'.
        /// </summary>
        private char[] _DataTemp = null;
        private object _SyncRoot = new object();


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="capacity"></param>
        public CharBuffer(int capacity)
        {
            _Capacity = capacity;
            _Data = new char[capacity];
            _DataTemp = (char[])_Data.Clone();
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
                    // A char that does not fit is silently ignored.
                    _Data[_Length++] = value;
                }
            }
        }

        /// <summary>
        /// 添加数据
        /// </summary>
        /// <param name="value"></param>
        /// <param name="startIndex">数据开始索引</param>
        /// <param name="length">数据长度</param> 
        public void Append(char[] value, int startIndex, int length)
        {
            lock (_SyncRoot)
            {
                if (_Length + length <= _Capacity)
                {
                    // Buffer.BlockCopy counts bytes, not elements, so every index and length is
                    // scaled by sizeof(char), which is 2. For example, appending 3 chars at Length
                    // 4 copies 6 bytes to byte offset 8.
                    System.Buffer.BlockCopy(value, startIndex * sizeof(char), _Data, _Length * sizeof(char), length * sizeof(char));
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
            if (value == null)
                return;
            // Takes no lock itself; the char-array overload it calls does the locking and the size
            // check.
            Append(value.ToCharArray(), 0, value.Length);
        }
        /// <summary>
        /// Passes through the string overload, and null is ignored as it is there.
        /// </summary>
        private void Append(object value)
        {
            if (value == null)
                return;
            Append(value.ToString());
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
                // A cut that reaches past the end of the array turns into removal from startIndex
                // onward.
                if (startIndex + length > _Capacity)
                {
                    Remove(startIndex);
                    return;
                }

                int srcIndex = startIndex + length;
                int writeLength = _Capacity - startIndex - length;
                int destIndex = _Capacity - length;
                // Example: with Capacity 6, Length 6 and Remove(2, 1), srcIndex is 3, writeLength
                // is 3 and destIndex is 5, so chars 3–5 move to 2–4, slot 5 becomes '\0' and
                // Length becomes 5.
                System.Buffer.BlockCopy(_Data, srcIndex * sizeof(char), _Data, startIndex * sizeof(char), writeLength * sizeof(char));
                System.Buffer.BlockCopy(_DataTemp, destIndex * sizeof(char), _Data, destIndex * sizeof(char), length * sizeof(char));

                _Length -= length;
                // Clamped when length exceeds Length.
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
                int length = _Capacity - startIndex;
                // Refills from startIndex to the end of the array with '\0' and sets Length to
                // startIndex. A startIndex equal to Length is accepted and only zeroes the unused
                // tail.
                System.Buffer.BlockCopy(_DataTemp, startIndex * sizeof(char), _Data, startIndex * sizeof(char), length * sizeof(char));
                _Length = startIndex;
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
                // Also repairs a negative count.
                if (_Length <= 0)
                {
                    _Length = 0;
                    return string.Empty;
                }
                return new string(_Data, 0, _Length);
            }
        }
    }
}
