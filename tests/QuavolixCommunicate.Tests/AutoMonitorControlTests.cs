using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Quavolix.Communicate.AutoMonitorControl;
using Quavolix.Communicate.AutoMonitorControl.Access;
using Quavolix.Communicate.Component.Protocol;
using Xunit;

namespace Quavolix.Communicate.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServerStub) on the AMDDB port with a new database made from the
    /// shipped cmd_task.sql.
    /// </summary>
    public sealed class SqlServerStubFixture : IDisposable
    {
#if DEBUG
        private const string Configuration = "Debug";
#else
        private const string Configuration = "Release";
#endif
        private readonly Process _Stub;
        private readonly string _Database = Path.Combine(Path.GetTempPath(), "amddb-" + Guid.NewGuid() + ".sqlite");

        public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["AMDDB"].ConnectionString;

        public SqlServerStubFixture()
        {
            string root = Packets.Base;
            while (!File.Exists(Path.Combine(root, "QuavolixCommunicate.sln")))
            {
                root = Path.GetDirectoryName(root);
            }
            string port = new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',')[1];
            string stub = Path.Combine(root, "stubs", "SqlServerStub", "bin", Configuration, "net10.0", "SqlServerStub.dll");
            string schema = Path.Combine(root, "Quavolix.Communicate.AutoMonitorControl", "cmd_task.sql");
            _Stub = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port {1} --db \"{2}\" --schema \"{3}\"", stub, port, _Database, schema))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.StartsWith("SqlServerStub listening", _Stub.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            _Stub.Kill();
            _Stub.WaitForExit();
            File.Delete(_Database);
        }
    }

    /// <summary>
    /// AutoMonitorControl's poll (DoSendAction) against the stand-in, with a station listener of the test's.
    /// </summary>
    [Collection("server")]
    public class AutoMonitorControlTests : IClassFixture<SqlServerStubFixture>
    {
        private static int TimeOut { get { return int.Parse(ConfigurationManager.AppSettings["TimeOut"]); } }

        private static string Text(string code)
        {
            return ConfigAdapter.ResultConfig.RequestResultDic[code];
        }

        private static string Command(string mn, string qn)
        {
            return "QN=" + qn + ";ST=32;CN=1011;PW=123456;MN=" + mn + ";Flag=5;CP=&&PolId=a21026&&";
        }

        private static void AddTask(string id, string mn, string text, string ip, object port)
        {
            Run("insert into [manage].[cmd_task] ([id],[mn],[cmd_number],[cmd_text],[ip],[port],[updated_time]) values (@id,@mn,1011,@text,@ip,@port,@time)",
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@mn", mn);
                    cmd.Parameters.AddWithValue("@text", text);
                    cmd.Parameters.AddWithValue("@ip", ip);
                    cmd.Parameters.AddWithValue("@port", port ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@time", DateTime.Now);
                    cmd.ExecuteNonQuery();
                    return null;
                });
        }

        /// <summary>The row's TaskStatus and task_rtn as "status|text".</summary>
        private static string Row(string id)
        {
            return Run("select [TaskStatus],[task_rtn] from [manage].[cmd_task] where [id]=@id", cmd =>
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    return (reader.IsDBNull(0) ? "null" : reader.GetInt32(0).ToString()) + "|" + reader.GetString(1);
                }
            });
        }

        private static string Run(string sql, Func<SqlCommand, string> use)
        {
            using (SqlConnection connection = new SqlConnection(SqlServerStubFixture.ConnectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                return use(command);
            }
        }

        private static string WaitForRow(string id, string expected, int seconds)
        {
            return Wait.For(() => Row(id) == expected ? expected : null, seconds) ?? Row(id);
        }

        [Fact]
        public void PendingTaskIsSentAndTheStationsAnswersReachTheRow()
        {
            Target station = Target.At("127.0.0.1", 19231);
            string id = Guid.NewGuid().ToString(), mn = Packets.NewMn("AMC"), qn = Packets.NewQn();
            AddTask(id, mn, Command(mn, qn), "127.0.0.1", 19231);

            AutoMonitorControlBizlogic.DoSendAction();

            Assert.Equal(PackageTool.PackDatagramOfPacket(Command(mn, qn)), station.WaitFor(5, "QN=" + qn) + "\r\n");
            Assert.Equal("4|", Row(id));
            // The 9011 comes in two reads; the part of the first read waits for the rest.
            string reply = PackageTool.PackDatagramOfPacket("QN=" + qn + ";ST=91;CN=9011;PW=123456;MN=" + mn + ";Flag=4;CP=&&QnRtn=1&&");
            station.AnswerRaw(reply.Substring(0, 30));
            Thread.Sleep(500);
            station.AnswerRaw(reply.Substring(30));
            Assert.Equal("1|" + Text("1"), WaitForRow(id, "1|" + Text("1"), 5));
            station.Answer("QN=" + qn + ";ST=91;CN=9012;PW=123456;MN=" + mn + ";Flag=4;CP=&&ExeRtn=1&&");
            string both = "1|" + Text("1") + ";" + ConfigAdapter.ResultConfig.ExecuteResultDic["1"];
            Assert.Equal(both, WaitForRow(id, both, 5));
        }

        [Fact]
        public void TasksForOneStationShareItsLinkWhichClosesOnceTheyAreDone()
        {
            Target station = Target.At("127.0.0.1", 19234);
            string mn = Packets.NewMn("AML"), first = Packets.NewQn(), second = Packets.NewQn();
            AddTask(Guid.NewGuid().ToString(), mn, Command(mn, first), "127.0.0.1", 19234);
            AutoMonitorControlBizlogic.DoSendAction();
            Assert.NotNull(station.WaitFor(5, "QN=" + first));

            // The next poll finds the first task still waiting: the second joins its queue and link.
            AddTask(Guid.NewGuid().ToString(), mn, Command(mn, second), "127.0.0.1", 19234);
            AutoMonitorControlBizlogic.DoSendAction();
            station.Answer("QN=" + first + ";ST=91;CN=9011;PW=123456;MN=" + mn + ";Flag=4;CP=&&QnRtn=1&&");
            station.Answer("QN=" + first + ";ST=91;CN=9012;PW=123456;MN=" + mn + ";Flag=4;CP=&&ExeRtn=1&&");
            Assert.NotNull(station.WaitFor(3 * TimeOut, "QN=" + second));
            Assert.Single(station.Links);

            // The second times out, the queue is empty, and its link is closed.
            Assert.NotNull(Wait.For(() => station.Links.All(l => l.Closed) ? "closed" : null, 3 * TimeOut + 2));
        }

        [Fact]
        public void TaskOfAStationThatNeverAnswersGetsTheTimeoutText()
        {
            Target station = Target.At("127.0.0.1", 19232);
            string id = Guid.NewGuid().ToString(), mn = Packets.NewMn("AMT"), qn = Packets.NewQn();
            AddTask(id, mn, Command(mn, qn), "127.0.0.1", 19232);

            AutoMonitorControlBizlogic.DoSendAction();

            Assert.NotNull(station.WaitFor(5, "QN=" + qn));
            Assert.Equal("1|" + Text("9999"), WaitForRow(id, "1|" + Text("9999"), 3 * TimeOut + 2));
        }

        [Fact]
        public void RowsWithoutIpOrPortAreNotFetchedAndASentCommandIsNotSentAgain()
        {
            Target station = Target.At("127.0.0.1", 19233);
            string mn = Packets.NewMn("AMP");
            string noIp = Guid.NewGuid().ToString(), noPort = Guid.NewGuid().ToString(), sent = Guid.NewGuid().ToString();
            string qn = Packets.NewQn();
            AddTask(noIp, mn, Command(mn, Packets.NewQn()), string.Empty, 19233);
            AddTask(noPort, mn, Command(mn, Packets.NewQn()), "127.0.0.1", null);
            AddTask(sent, mn, Command(mn, qn), "127.0.0.1", 19233);

            AutoMonitorControlBizlogic.DoSendAction();
            Assert.NotNull(station.WaitFor(5, "QN=" + qn));
            AutoMonitorControlBizlogic.DoSendAction();
            Thread.Sleep(2000);

            Assert.Single(station.Frames, f => f.Contains("MN=" + mn));
            Assert.Equal(new[] { "null|", "null|", "4|" }, new[] { Row(noIp), Row(noPort), Row(sent) });
        }
    }
}
