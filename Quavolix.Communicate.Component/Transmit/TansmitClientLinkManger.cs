/*
 * Tracks whether each forwarding target accepts TCP connections, and opens connections to those
 * targets. Endpoints are registered by their string form with a status of false. A timer started
 * in the static constructor probes every registered endpoint every 10 seconds: it connects, holds
 * the link for 100 ms, closes it, and records true or false. Senders check that status before
 * calling GetSocket for a real connection.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Config.Entity;
using Quavolix.Communicate.Core.LinkToken;

namespace Quavolix.Communicate.Component.Transmit
{
    /// <summary>
    /// 转发通讯对象管理
    /// 给转发对象创建线程
    /// </summary>
    public class TansmitClientLinkManger
    {
        static Timer _Calculagraph = null;
        public static ConcurrentDictionary<string, bool> Links;
        static TansmitClientLinkManger()
        {
            _Calculagraph = null;
            Links = new ConcurrentDictionary<string, bool>();
            // The first probe runs 10 seconds after the class is first used and then every 10
            // seconds; the callback suspends and rearms this period itself.
            _Calculagraph = new Timer(CalculagraphCallBack, null, 10000, 10000);
        }

        /// <summary>
        /// 登记IP地址
        /// </summary>
        /// <param name="ipendpoint"></param>
        public static void RegistIPEndPoint(IPEndPoint ipendpoint)
        {
            if (!Links.ContainsKey(ipendpoint.ToString()))
            {
                Links.AddOrUpdate(ipendpoint.ToString(), false, (key, value) => { return false; });
            }
        }

        /// <summary>
        /// Returns a connected token, which the caller must dispose; a failed connect is rethrown
        /// to the caller.
        /// </summary>
        public static SocketLinkToken GetSocket(IPEndPoint ipendpoint)
        {
            SocketLinkToken slt = null;
            try
            {
                slt = new SocketLinkToken(1);
                slt.ConnectSocket = new Socket(ipendpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                slt.ConnectSocket.Connect(ipendpoint);
            }
            catch (Exception ex)
            {
                // The socket of a failed connect is closed, so no handle is left behind.
                slt.ConnectSocket.Close();
                throw ex;
            }
            return slt;
        }

        private static void CalculagraphCallBack(object state)
        {
            // Stops the timer while probing, so a slow round of connects cannot overlap with the
            // next tick.
            _Calculagraph.Change(-1, -1);
            foreach (string ip in Links.Keys)
            {
                try
                {
                    // The port follows the last colon, so an IPv6 key such as [::1]:19220 parses too.
                    int colon = ip.LastIndexOf(':');
                    IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(ip.Substring(0, colon).Trim('[', ']')), int.Parse(ip.Substring(colon + 1)));
                    SocketLinkToken slt = GetSocket(ipep);
                    // The probe only proves that the endpoint accepts connections; the socket is
                    // closed right after.
                    Links[ip] = true;
                    System.Threading.Thread.Sleep(100);
                    slt.Dispose();
                }
                catch (Exception)
                { Links[ip] = false; }
            }
            _Calculagraph.Change(10000, 10000);
        }
    }
}
