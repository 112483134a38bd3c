using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Component.Redis;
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

        /// <summary>The MN that TransmitFile.dat gives its own forwarding target, 127.0.0.3:19222.</summary>
        public static readonly string ListedMn = Packets.NewMn("TFL");

        /// <summary>The MN whose TransmitFile.dat target, 127.0.0.3:19224, nobody listens on until a test does.</summary>
        public static readonly string DownMn = Packets.NewMn("TFD");

        public ServerFixture()
        {
            // A clean run: no logs, forwarding files or Redis entries of earlier runs.
            foreach (string folder in new[] { Packets.Base + "Log", Packets.Base + "Redis", Packets.Base + ConfigManager.GetTransmitConfig().CachePath })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            foreach (int db in new[] { 1, 2, 6 })
            {
                string[] keys = CSRedisHelper.Instance(db).Keys("*");
                if (keys.Length > 0)
                {
                    CSRedisHelper.Instance(db).Del(keys);
                }
            }
            string line = "{0},127.0.0.3,{1},{2:yyyy-MM-dd HH:mm:ss},{3:yyyy-MM-dd HH:mm:ss}\r\n";
            File.WriteAllText(Path.Combine(Packets.Base, "TransmitFile.dat"),
                string.Format(line, ListedMn, 19222, DateTime.Now.AddHours(-1), DateTime.Now.AddDays(1)) + string.Format(line, DownMn, 19224, DateTime.Now.AddHours(-1), DateTime.Now.AddDays(1)));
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
        /// <summary>The first frame holding every text, or null after the given seconds.</summary>
        public static string ForFrame(Func<IEnumerable<string>> frames, int seconds, params string[] texts)
        {
            return For(() => frames().FirstOrDefault(f => texts.All(f.Contains)), seconds);
        }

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
            return FindLines(folder, text, pattern).FirstOrDefault();
        }

        /// <summary>Every line holding the text in the files under a folder.</summary>
        public static List<string> FindLines(string folder, string text, string pattern = "*")
        {
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories)
                .SelectMany(ReadLines)
                .Where(l => l.Contains(text))
                .ToList();
        }

        /// <summary>Reads a file the server may be writing at the same moment.</summary>
        private static string[] ReadLines(string file)
        {
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.GetEncoding("GBK")))
            {
                return reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            }
        }
    }

    /// <summary>
    /// A station or a client on one TCP link: sends framed packets and keeps every frame it receives.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        private readonly Socket _Socket;
        private readonly StringBuilder _Received = new StringBuilder();

        /// <summary>Set once the other side closed the link (or this side did).</summary>
        public bool Closed { get; private set; }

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
            return Wait.ForFrame(() => Frames, seconds, texts);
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
            Closed = true;
        }

        public void Dispose()
        {
            _Socket.Close();
        }
    }

    /// <summary>
    /// A forwarding target: accepts the server's links on one address and keeps the frames they bring.
    /// One per address for the whole run, since the forwarders keep their links open.
    /// </summary>
    public sealed class Target
    {
        private static readonly ConcurrentDictionary<string, Target> _Targets = new ConcurrentDictionary<string, Target>();
        private readonly TcpListener _Listener;
        private readonly List<Peer> _Links = new List<Peer>();

        public static Target At(string ip, int port)
        {
            return _Targets.GetOrAdd(ip + ":" + port, key => new Target(ip, port));
        }

        private Target(string ip, int port)
        {
            _Listener = new TcpListener(IPAddress.Parse(ip), port);
            _Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public List<string> Frames
        {
            get
            {
                lock (_Links)
                {
                    return _Links.SelectMany(l => l.Frames).ToList();
                }
            }
        }

        /// <summary>The links accepted so far (since the last Drop).</summary>
        public Peer[] Links
        {
            get
            {
                lock (_Links)
                {
                    return _Links.ToArray();
                }
            }
        }

        /// <summary>Closes every link, as a target that restarts does; new links are still accepted.</summary>
        public void Drop()
        {
            lock (_Links)
            {
                _Links.ForEach(l => l.Dispose());
                _Links.Clear();
            }
        }

        public string WaitFor(int seconds, params string[] texts)
        {
            return Wait.ForFrame(() => Frames, seconds, texts);
        }

        /// <summary>Answers on every link, as the target's reply reaches whichever forwarder sent the packet.</summary>
        public void Answer(string data)
        {
            AnswerRaw(PackageTool.PackDatagramOfPacket(data));
        }

        public void AnswerRaw(string text)
        {
            lock (_Links)
            {
                foreach (Peer link in _Links)
                {
                    try
                    {
                        link.SendRaw(text);
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }

        private void Accept()
        {
            while (true)
            {
                Socket socket = _Listener.AcceptSocket();
                lock (_Links)
                {
                    _Links.Add(new Peer(socket));
                }
            }
        }
    }
}
