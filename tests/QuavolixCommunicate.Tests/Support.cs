using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Component.Server;
using Quavolix.Communicate.Config;
using Xunit;

namespace Quavolix.Communicate.Tests
{
    /// <summary>
    /// Starts CommunicateServer.Instance once for the tests that talk to it, as the service does.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public static DateTime StartedAt;

        public ServerFixture()
        {
            if (Directory.Exists(Packets.Base + "Log"))
            {
                Directory.Delete(Packets.Base + "Log", true);
            }
            StartedAt = DateTime.Now;
            CommunicateServer.Instance.Start();
        }

        public void Dispose()
        {
            CommunicateServer.Instance.Stop();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    public static class Wait
    {
        /// <summary>Polls probe until it returns a non-null value or the time is up; returns the last value.</summary>
        public static T For<T>(Func<T> probe, int seconds) where T : class
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            T value = probe();
            while (value == null && DateTime.Now < end)
            {
                Thread.Sleep(200);
                value = probe();
            }
            return value;
        }
    }

    public static class Packets
    {
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        private static int _Counter;

        public static ServerConfig Config { get { return ConfigManager.GetServerConfig(); } }

        /// <summary>A station MN and a request QN nobody else in this run uses.</summary>
        public static string NewMn(string prefix)
        {
            return prefix + DateTime.Now.ToString("HHmmss") + Interlocked.Increment(ref _Counter).ToString("D3");
        }

        public static string NewQn()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref _Counter).ToString("D3");
        }

        public static string Data2011(string mn, string qn, int flag)
        {
            return string.Format("QN={0};ST=22;CN=2011;PW=123456;MN={1};Flag={2};CP=&&DataTime=20261213120000;a21026-Rtd=12.5,a21026-Flag=N;a21002-Rtd=30.1,a21002-Flag=N&&", qn, mn, flag);
        }

        /// <summary>The first line holding the text in the files under a folder (GBK, as the program writes them), or null.</summary>
        public static string FindLine(string folder, string text, string pattern = "*")
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }
            return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories)
                .SelectMany(f => File.ReadAllLines(f, Encoding.GetEncoding("GBK")))
                .FirstOrDefault(l => l.Contains(text));
        }
    }

    /// <summary>
    /// A station or a client on one TCP link: sends framed packets and keeps every frame it receives.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        private readonly Socket _Socket;
        private readonly StringBuilder _Received = new StringBuilder();

        public Peer(int port) : this(Connected(port))
        {
        }

        public Peer(Socket connected)
        {
            _Socket = connected;
            new Thread(Read) { IsBackground = true }.Start();
        }

        private static Socket Connected(int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            return socket;
        }

        public void Send(string data)
        {
            SendRaw(PackageTool.PackDatagramOfPacket(data));
        }

        public void SendRaw(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            _Socket.Send(bytes);
        }

        public List<string> Frames
        {
            get
            {
                lock (_Received)
                {
                    return _Received.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
            }
        }

        /// <summary>The first received frame holding every text, or null after the given seconds.</summary>
        public string WaitFor(int seconds, params string[] texts)
        {
            return Wait.For(() => Frames.FirstOrDefault(f => texts.All(f.Contains)), seconds);
        }

        private void Read()
        {
            byte[] buffer = new byte[8192];
            try
            {
                int read;
                while ((read = _Socket.Receive(buffer)) > 0)
                {
                    lock (_Received)
                    {
                        _Received.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _Socket.Close();
        }
    }
}
