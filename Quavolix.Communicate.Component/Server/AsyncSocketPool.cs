/*
 * Keeps reusable SocketAsyncEventArgs objects on a thread-safe stack through Pop and Push.
 * Separately, it records a last-touched time per item in a concurrent dictionary. The two are
 * independent: pushing or popping neither adds nor removes a time entry.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Quavolix.Communicate.Component.Server
{
    /// <summary>
    /// Socket池
    /// </summary>
    public sealed class AsyncSocketPool
    {
        private  ConcurrentStack<SocketAsyncEventArgs> socketStack;
        private  ConcurrentDictionary<SocketAsyncEventArgs, DateTime> socketDic;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="maxCapacity">设备连接数</param>
        public AsyncSocketPool(int maxCapacity)//maxCapacity，是对最大连接数的
        {
            socketStack = new ConcurrentStack<SocketAsyncEventArgs>();
            socketDic = new ConcurrentDictionary<SocketAsyncEventArgs, DateTime>();
        }

        public SocketAsyncEventArgs Pop()
        {
            SocketAsyncEventArgs saea;
            // Returns null when the stack is empty, so callers must check for null.
            if (socketStack.TryPop(out saea))
            {
                return saea;
            }
            else
            {
                 return null;
            }
        }

        public void Push(SocketAsyncEventArgs item)
        {
            socketStack.Push(item);
        }

        public void AddOrUpdate(SocketAsyncEventArgs item)
        {
            // Stamps local DateTime.Now. Adding a new item and refreshing an existing one behave
            // the same.
            socketDic.AddOrUpdate(item, DateTime.Now, (key, oldValue) => DateTime.Now );
        }

        public void Remove(SocketAsyncEventArgs item)
        {
            DateTime value;
            socketDic.TryRemove(item, out value);
        }

        //得到读取成功后的item------一段时间到了后可找到对应的item推送
        public ConcurrentDictionary<SocketAsyncEventArgs, DateTime> GetDicSocke()
        {
            // Returns the live dictionary rather than a copy, so callers see later updates and
            // their changes affect the pool.
            return socketDic;
        }

    }
}
