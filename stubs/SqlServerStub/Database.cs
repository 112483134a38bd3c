// SqlServerStub (stand-in for SQL Server): runs T-SQL on SQLite. Only the rewrites the project's statements need:
// schema-qualified names lose the schema (CREATE SCHEMA itself does nothing), SELECT TOP n becomes LIMIT n,
// ISNULL becomes IFNULL and LEN becomes LENGTH.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    /// <summary>One statement's outcome: columns with their declared types and rows, or a row count.</summary>
    public sealed class Result
    {
        public string[] Names;
        public string[] Types;
        public List<object[]> Rows;
        public int Affected;
    }

    public sealed class Database
    {
        private static readonly Regex CreateSchema = new Regex(@"^\s*create\s+schema\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Top = new Regex(@"^(\s*select\s+)top\s+\(?(\d+)\)?\s", RegexOptions.IgnoreCase);
        private static readonly Regex Go = new Regex(@"^\s*go\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        private readonly SqliteConnection _Connection;
        private readonly object _Lock = new object();
        private readonly HashSet<string> _Schemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Database(string file, IEnumerable<string> schemaFiles)
        {
            bool fresh = !File.Exists(file);
            _Connection = new SqliteConnection("Data Source=" + file);
            _Connection.Open();
            foreach (string schemaFile in schemaFiles)
            {
                foreach (string batch in Go.Split(File.ReadAllText(schemaFile)).Where(b => b.Trim().Length > 0))
                {
                    Match schema = CreateSchema.Match(StripComments(batch));
                    if (schema.Success)
                    {
                        _Schemas.Add(schema.Groups[1].Value);
                    }
                    else if (fresh)
                    {
                        Execute(batch, new Dictionary<string, object>());
                    }
                }
            }
        }

        /// <summary>Runs one T-SQL statement with its parameters (name with @, value).</summary>
        public Result Execute(string tsql, IDictionary<string, object> parameters)
        {
            string sql = Rewrite(tsql);
            // Every statement from every session runs one at a time on this single shared SQLite
            // connection, where SQL Server runs sessions side by side.
            lock (_Lock)
            {
                using (SqliteCommand command = _Connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        // DateTime parameters are stored as invariant text with milliseconds, in
                        // year-month-day hours:minutes:seconds.fff form, not as a native date type
                        // like SQL Server's datetime.
                        object value = parameter.Value is DateTime time ? time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : parameter.Value;
                        command.Parameters.AddWithValue(parameter.Key, value ?? DBNull.Value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount == 0)
                        {
                            return new Result { Affected = reader.RecordsAffected };
                        }
                        Result result = new Result
                        {
                            Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(),
                            Types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray(),
                            Rows = new List<object[]>()
                        };
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            result.Rows.Add(row);
                        }
                        result.Affected = result.Rows.Count;
                        return result;
                    }
                }
            }
        }

        private string Rewrite(string tsql)
        {
            string sql = StripComments(tsql).Trim().TrimEnd(';');
            foreach (string schema in _Schemas)
            {
                sql = Regex.Replace(sql, @"(\[" + schema + @"\]|\b" + schema + @")\.", string.Empty, RegexOptions.IgnoreCase);
            }
            Match top = Top.Match(sql);
            if (top.Success)
            {
                sql = top.Groups[1].Value + sql.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;
            }
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\blen\s*\(", "length(", RegexOptions.IgnoreCase);
        }

        private static string StripComments(string sql)
        {
            // Removes everything from each "--" to the end of its line, including inside quoted
            // strings, which SQL Server would keep as text.
            return Regex.Replace(sql, @"--[^\r\n]*", string.Empty);
        }
    }
}
