/*
 * Growable stack of strings used as a line cache. Push adds single strings or another buffer's
 * contents at the top, Pop takes from the top, and the indexer reads by position. The array
 * doubles whenever a push would not fit, starting from the given capacity, or 8 when that is not
 * positive. The lock object is exposed through SyncRoot so the file writers can hold it while they
 * copy items out and clear them, which makes concurrent pushes wait. Pop and the indexer return an
 * empty string when there is no item to return.
 */
using System;
using System.Linq;
using System.Text;

namespace Quavolix.Communicate.Common.Buffer
{
    /// <summary>
    /// 用于保存字符串的缓存类
    /// </summary>
    public class StringBuffer
    {
        /// <summary>
        /// 缓冲区容量
        /// </summary>
        public int Capacity { get; private set; }
        /// <summary>
        /// 当前元素集合
        /// </summary>
        public int Count { get; private set; }
        /// <summary>
        /// Slots from Count upward are null.
        /// </summary>
        private string[] _Data = null;
        private object _SyncRoot = new object();
        /// <summary>
        /// 缓冲区自身的锁，写文件时持有它，入栈等待写完清空
        /// </summary>
        public object SyncRoot { get { return _SyncRoot; } }

        public StringBuffer(int capacity)
        {
            Capacity = capacity;
            if (Capacity <= 0)
            {
                Capacity = 8;
            }
            Count = 0;
            _Data = new string[Capacity];
        }

        /// <summary>
        /// 数值入栈
        /// </summary>
        /// <param name="data">入栈数据</param>
        /// <returns>栈大小</returns>
        public int Push(string data)
        {
            lock (_SyncRoot)
            {
                // Grows before storing, so the store below always has a free slot.
                if (Count >= Capacity)
                {
                    EnsureCapacity();
                }
                _Data[Count++] = data;
                return Count;
            }
        }
        /// <summary>
        /// 数值入栈
        /// </summary>
        /// <param name="data">入栈数据</param>
        /// <returns>栈大小</returns>
        public int Push(StringBuffer data)
        {
            lock (_SyncRoot)
            lock (data._SyncRoot)
            {
                // Uses >=, so a push that would fill the array exactly still doubles it first, and
                // the recursive retry keeps doubling until the items fit. Example: with Capacity 8
                // and Count 5, pushing 3 items gives 8 >= 8, so the capacity becomes 16 and the
                // retry copies into slots 5–7.
                if (Count + data.Count >= Capacity)
                {
                    EnsureCapacity();
                    // Both locks are still held here, and the recursive call re-enters them.
                    return Push(data);
                }
                // Reads the other buffer's array under its lock, so its Count and array agree.
                Array.Copy(data._Data, 0, _Data, Count, data.Count);
                Count += data.Count;

                return Count;
            }
        }
        /// <summary>
        /// 数值出栈
        /// </summary>
        /// <returns>出栈值，如果栈为空，则返回空字符串</returns>
        public string Pop()
        {
            lock (_SyncRoot)
            {
                if (Count <= 0)
                {
                    return string.Empty;
                }
                string data = _Data[--Count];
                // Drops the reference so the array no longer keeps the popped string alive.
                _Data[Count] = null;
                return data;
            }
        }
        public string this[int index]
        {
            get
            {
                lock (_SyncRoot)
                {
                    // An out-of-range index yields an empty string rather than an exception, as
                    // Pop does when empty.
                    if (index < 0 || index >= Count)
                    {
                        return string.Empty;
                    }
                    return _Data[index];
                }
            }
        }
        /// <summary>
        /// 清空元素
        /// </summary>
        public void Clear()
        {
            lock (_SyncRoot)
            {
                for (int i = 0; i < Count; i++)
                {
                    _Data[i] = null;
                }
                Count = 0;
            }
        }

        /// <summary>
        /// 扩容
        /// </summary>
        private void EnsureCapacity()
        {
            string[] data;
            lock (_SyncRoot)
            {
                // Doubles the capacity, which the constructor keeps above zero, and copies only
                // the live items.
                Capacity += Capacity;
                data = new string[Capacity];
                Array.Copy(_Data, 0, data, 0, Count);
                _Data = data;
            }
        }
        /// <summary>
        /// 克隆当前对象
        /// </summary>
        /// <returns></returns>
        public Object Clone()
        {
            try
            {
                // Starts small and lets Push double the capacity as needed; any exception returns
                // null instead of a copy.
                StringBuffer clone = new StringBuffer(8);
                clone.Push(this);
                return clone;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override string ToString()
        {
            lock (_SyncRoot)
            {
                StringBuilder sb = new StringBuilder();
                try
                {
                    for (int i = 0; i < Count; i++)
                    {
                        // Each item ends with CRLF, and a null item becomes an empty line.
                        sb.Append(_Data[i] + "\r\n");
                    }
                }
                catch (Exception)
                {
                }
                return sb.ToString();
            }
        }

        public void Dispose()
        {
            // Clear runs under the lock, but releasing the array afterwards does not.
            Clear();
            _Data = null;
        }

    }
}
