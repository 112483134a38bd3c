/*
 * Tracks whether forward targets can be reached, keyed by endpoint text. A timer tries a fresh TCP
 * connect to every registered endpoint about every 10 seconds. It marks the endpoint true on
 * success or false on any failure, then closes the test connection. A newly registered endpoint
 * counts as false until its first successful probe.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolix.Communicate.Core.LinkToken;

namespace Quavolix.Communicate.Component.TransmitComponent
{
    /// <summary>
    /// 转发链路管理
    /// </summary>
    public class TansmitClientLinkManger
    {
        /// <summary>
        /// 链路key 设备编号 转发IP：转发端口 链路状态false 异常 true 正常
        /// </summary>
        public static ConcurrentDictionary<string, bool> Links;

        /// <summary>
        /// Created in the static constructor with a 10000 ms due time and period, and paused during
        /// each probe pass.
        /// </summary>
        static Timer _Calculagraph = null;

        static TansmitClientLinkManger()
        {
            Links = new ConcurrentDictionary<string, bool>();
            _Calculagraph = new Timer(CalculagraphCallBack, null, 10000, 10000);
        }

        public static void RegistIPEndPoint(IPEndPoint ipendpoint)
        {
            if (!Links.ContainsKey(ipendpoint.ToString()))
            {
                Links.AddOrUpdate(ipendpoint.ToString(), false, (key, value) => false);
            }
        }

        /// <summary>
        /// 获取链接Socket
        /// </summary>
        /// <param name="ipendpoint"></param>
        /// <returns></returns>
        public static SocketLinkToken GetSocket(IPEndPoint ipendpoint)
        {

            // Each call opens a new blocking TCP connection. The caller owns the returned token
            // and must dispose it.
            SocketLinkToken _SocketLinkToken = null;

            try
            {
                _SocketLinkToken = new SocketLinkToken(1);
                _SocketLinkToken.ConnectSocket = new Socket(ipendpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                _SocketLinkToken.ConnectSocket.Connect(ipendpoint);
            }
            catch (Exception ex)
            {
                // The socket of a failed connect is closed, so no handle is left behind.
                _SocketLinkToken.ConnectSocket.Close();
                throw ex;
            }
            return _SocketLinkToken;
        }

        private static void CalculagraphCallBack(object state)
        {
            // Stops the timer while the pass runs, so slow blocking connects never overlap the
            // next pass.
            _Calculagraph.Change(-1, -1);

            // Keys is a snapshot, so an endpoint registered during a pass is first probed in the
            // next pass.
            foreach (string ipPort in Links.Keys)
            {
                try
                {
                    // The port follows the last colon, so an IPv6 key such as [::1]:19220 parses too.
                    int colon = ipPort.LastIndexOf(':');
                    IPEndPoint _IPEndPoint = new IPEndPoint(IPAddress.Parse(ipPort.Substring(0, colon).Trim('[', ']')), Int32.Parse(ipPort.Substring(colon + 1)));
                    SocketLinkToken _SocketLinkToken = GetSocket(_IPEndPoint);

                    Links[ipPort] = true;

                    // The probe connection is only a reachability test, so it is closed right
                    // after success.
                    _SocketLinkToken.Dispose();
                }
                catch (Exception)
                {
                    Links[ipPort] = false;
                }
            }

            // Restarting here makes the next pass start 10 seconds after this one ends, not 10
            // seconds after it began.
            _Calculagraph.Change(10000, 10000);
        }
    }
}
