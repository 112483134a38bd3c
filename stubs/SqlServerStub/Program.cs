// SqlServerStub: a stand-in for SQL Server, which this machine can't have, so that AutoMonitorControl's SqlClient
// code runs unchanged against it. It listens on 127.0.0.1, speaks the part of TDS 7.4 that SqlClient uses (prelogin
// without encryption, login, SQL batches, sp_executesql RPC calls with parameters, result rows, row counts, errors)
// and hands each statement to SQLite through Microsoft.Data.Sqlite, rewriting only the T-SQL the project's
// statements need (Database.cs). A new database file is created from the T-SQL schema files given.
//
//   dotnet run --project stubs/SqlServerStub -- --port 1433 --db amddb.sqlite --schema Quavolix.Communicate.AutoMonitorControl/cmd_task.sql
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SqlServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 1433;
            string db = "amddb.sqlite";
            List<string> schemas = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--db": db = args[i + 1]; break;
                    case "--schema": schemas.Add(args[i + 1]); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }

            Database database = new Database(db, schemas);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SqlServerStub listening on 127.0.0.1:{0}, database {1}", port, db);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => new TdsSession(client, database).Run());
            }
        }
    }
}
