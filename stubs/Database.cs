// SQL Server stand-in: not SQL Server. Runs the T-SQL that the library sends on PostgreSQL,
// turning only the constructs it uses into PostgreSQL's dialect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    /// <summary>
    /// The PostgreSQL side of the stand-in: databases, the catalog, and statement execution.
    /// </summary>
    public static class Database
    {
        private static readonly Regex _Brackets = new Regex(@"\[((?:[^\]]|\]\])*)\]");
        private static readonly Regex _Count = new Regex(@"COUNT\(\*\)", RegexOptions.IgnoreCase);
        private static readonly Regex _IfExists = new Regex(@"^\s*if\s+exists\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex _TableFunction = new Regex(
            @"CREATE\s+FUNCTION\s+(\S+)\s*\(@(\w+)\s+(\w+(?:\(\d+\))?)\)\s*RETURNS\s+@(\w+)\s+TABLE\s*(\(.*?\))\s*AS\s+BEGIN\s+INSERT\s+INTO\s+@\4\s+(.*?)\s+RETURN\s+END",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// The connection string of a PostgreSQL database, on the server that PGHOST, PGPORT and
        /// PGUSER name.
        /// </summary>
        private static string ConnectionString(string name)
        {
            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder();
            csb.Host = Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1";
            csb.Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432");
            csb.Username = Environment.GetEnvironmentVariable("PGUSER") ?? "postgres";
            csb.Database = name;
            csb.SearchPath = "sys,public";
            return csb.ConnectionString;
        }

        /// <summary>
        /// Opens a database, installing the catalog on its first use.
        /// </summary>
        /// <exception cref="PostgresException">Thrown when the database does not exist.</exception>
        public static NpgsqlConnection Open(string name)
        {
            NpgsqlConnection conn = new NpgsqlConnection(ConnectionString(name));
            conn.Open();
            using (NpgsqlCommand check = new NpgsqlCommand("SELECT to_regnamespace('sys') IS NULL", conn))
            {
                if ((bool)check.ExecuteScalar())
                {
                    RunScript(conn, "catalog.sql");
                }
            }
            return conn;
        }

        /// <summary>
        /// Creates a database, unless it exists, and runs a script in it.
        /// </summary>
        /// <param name="name">The database.</param>
        /// <param name="script">The script, a file beside the stand-in; null for none.</param>
        public static void Create(string name, string script)
        {
            using (NpgsqlConnection admin = new NpgsqlConnection(ConnectionString("postgres")))
            {
                admin.Open();
                using (NpgsqlCommand exists = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname = @name", admin))
                {
                    exists.Parameters.AddWithValue("name", name);
                    if ((long)exists.ExecuteScalar() > 0)
                    {
                        return;
                    }
                }
                new NpgsqlCommand("CREATE DATABASE \"" + name.Replace("\"", "\"\"") + "\"", admin).ExecuteNonQuery();
            }

            using (NpgsqlConnection conn = Open(name))
            {
                if (script != null)
                {
                    RunScript(conn, script);
                }
            }
        }

        private static void RunScript(NpgsqlConnection conn, string file)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)), conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Turns the T-SQL constructs that the library uses into PostgreSQL's dialect.
        /// </summary>
        private static string Translate(string sql)
        {
            // A multi-statement table-valued function becomes a set-returning SQL function whose
            // body is the SELECT that fills its table.
            sql = _TableFunction.Replace(sql, m => Regex.Replace(
                "CREATE FUNCTION " + m.Groups[1] + " (" + m.Groups[2] + " " + m.Groups[3] + ") RETURNS TABLE " + m.Groups[5]
                + " LANGUAGE sql AS $$ " + m.Groups[6].Value.Replace("@" + m.Groups[2], m.Groups[2].Value) + " $$",
                @"\bnvarchar\b", "varchar", RegexOptions.IgnoreCase));
            sql = _Brackets.Replace(sql, m => "\"" + m.Groups[1].Value.Replace("]]", "]") + "\"");
            return _Count.Replace(sql, "CAST(COUNT(*) AS int)");
        }

        /// <summary>
        /// Runs a batch and writes its result sets, or its error, as TDS tokens.
        /// </summary>
        /// <param name="conn">The database.</param>
        /// <param name="sql">The T-SQL batch.</param>
        /// <param name="parameters">The named parameters, without '@'.</param>
        /// <param name="reply">Where the tokens go.</param>
        public static void Execute(NpgsqlConnection conn, string sql, Dictionary<string, object> parameters, TokenWriter reply)
        {
            try
            {
                sql = Translate(sql);
                Match ifExists = _IfExists.Match(sql);
                if (ifExists.Success)
                {
                    int open = ifExists.Length - 1;
                    int close = open;
                    for (int depth = 0; ; close++)
                    {
                        depth += sql[close] == '(' ? 1 : sql[close] == ')' ? -1 : 0;
                        if (depth == 0)
                        {
                            break;
                        }
                    }
                    using (NpgsqlCommand test = new NpgsqlCommand("SELECT EXISTS " + sql.Substring(open, close - open + 1), conn))
                    {
                        if (!(bool)test.ExecuteScalar())
                        {
                            reply.Done(0, 0);
                            return;
                        }
                    }
                    sql = sql.Substring(close + 1);
                }

                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    foreach (KeyValuePair<string, object> p in parameters)
                    {
                        // Strings go untyped, so that PostgreSQL infers the type from context.
                        NpgsqlParameter parameter = cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                        if (p.Value is string)
                        {
                            parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
                        }
                    }
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                reply.ResultSet(reader);
                            }
                        }
                        while (reader.NextResult());
                        reply.Done(0x10, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (NpgsqlException ex)
            {
                PostgresException rejected = ex as PostgresException;
                reply.Error(rejected?.SqlState == "42P01" ? 208 : 50000, rejected?.MessageText ?? ex.Message);
                reply.Done(0x02, 0);
            }
        }
    }
}
