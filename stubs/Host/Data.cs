// Stand-in for the host platform's SQL layer: runs the given SQL Server SQL on the data center's SQLite file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Transactions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public enum KDDbType { AnsiString, String, Int16, Int32, Int64, Decimal, Double, Boolean, DateTime, udt_varchartable, udt_inttable }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name;
            DbType = dbType;
            Value = value;
        }

        public SqlParam(string name, DbType dbType, object value)
            : this(name, (KDDbType)Enum.Parse(typeof(KDDbType), dbType.ToString()), value) { }

        public string Name { get; }
        public KDDbType DbType { get; }
        public object Value { get; }
    }

    public static class DBUtils
    {
        public static int Execute(Context ctx, string sql, params SqlParam[] paramList)
        {
            using (var cmd = Db.Command(ctx, sql, paramList))
            {
                try { return cmd.ExecuteNonQuery(); }
                finally { Db.Release(cmd); }
            }
        }

        public static int Execute(Context ctx, string sql, List<SqlParam> paramList)
        {
            return Execute(ctx, sql, paramList.ToArray());
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paramList)
        {
            using (var cmd = Db.Command(ctx, sql, paramList))
            {
                try
                {
                    var value = cmd.ExecuteScalar();
                    return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                finally { Db.Release(cmd); }
            }
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> paramList)
        {
            return ExecuteReader(ctx, sql, paramList.ToArray());
        }

        internal static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paramList)
        {
            var cmd = Db.Command(ctx, sql, paramList);
            return cmd.ExecuteReader(cmd.Transaction == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
        }

        /// <summary>Each row becomes a dynamic object whose properties are the result's columns.</summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, DynamicObjectType type = null, IDictionary<string, Type> columnTypes = null, CommandType commandType = CommandType.Text, params SqlParam[] paramList)
        {
            using (var reader = ExecuteReader(ctx, sql, paramList))
            {
                type = type ?? new DynamicObjectType("QueryResult");
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    type.Register(reader.GetName(i));
                }
                var rows = new DynamicObjectCollection(type);
                while (reader.Read())
                {
                    var row = new DynamicObject(type);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
                return rows;
            }
        }
    }

    /// <summary>A transaction on the data center's database; commits on Complete, rolls back otherwise.</summary>
    public class KDTransactionScope : IDisposable
    {
        [ThreadStatic] internal static KDTransactionScope Current;
        private readonly KDTransactionScope _outer;
        private bool _complete;
        internal TransactionSet Transactions;

        public KDTransactionScope(TransactionScopeOption option)
        {
            _outer = Current;
            Transactions = option == TransactionScopeOption.Required && _outer != null ? _outer.Transactions : new TransactionSet();
            Current = option == TransactionScopeOption.Suppress ? null : this;
        }

        public void Complete()
        {
            _complete = true;
        }

        public void Dispose()
        {
            Current = _outer;
            if (_outer != null && _outer.Transactions == Transactions)
            {
                Transactions.Doomed |= !_complete;
                return;
            }
            foreach (var tx in Transactions.Values)
            {
                var conn = tx.Connection;
                if (_complete && !Transactions.Doomed) tx.Commit(); else tx.Rollback();
                conn.Dispose();
            }
            Transactions.Clear();
        }
    }

    internal class TransactionSet : Dictionary<string, SqliteTransaction>
    {
        public bool Doomed;
    }

    internal static class Db
    {
        public static SqliteConnection Open(string file)
        {
            var conn = new SqliteConnection("Data Source=" + file);
            conn.Open();
            // GETDATE gives local time as text such as 2024-01-05 08:30:00 (trailing fractional
            // zeros dropped), where SQL Server returns a datetime value.
            conn.CreateFunction("GETDATE", () => Format(DateTime.Now));
            conn.CreateFunction<string, object, object, long?>("DATEDIFF", DateDiff);
            return conn;
        }

        public static SqliteCommand Command(Context ctx, string sql, IEnumerable<SqlParam> paramList)
        {
            var file = DataCenter.Get(ctx.DBId).DbFile;
            var scope = KDTransactionScope.Current;
            SqliteCommand cmd;
            if (scope != null)
            {
                if (!scope.Transactions.TryGetValue(file, out var tx))
                {
                    tx = Open(file).BeginTransaction();
                    scope.Transactions[file] = tx;
                }
                cmd = tx.Connection.CreateCommand();
                cmd.Transaction = tx;
            }
            else
            {
                cmd = Open(file).CreateCommand();
            }
            cmd.CommandText = Translate(sql);
            foreach (var p in paramList ?? Enumerable.Empty<SqlParam>())
            {
                var name = p.Name.StartsWith("@") ? p.Name : "@" + p.Name;
                if (!cmd.Parameters.Contains(name)) cmd.Parameters.AddWithValue(name, ToDb(p));
            }
            return cmd;
        }

        /// <summary>Closes the command's own connection; one inside a transaction scope stays open.</summary>
        public static void Release(SqliteCommand cmd)
        {
            if (cmd.Transaction == null) cmd.Connection.Dispose();
        }

        private static object ToDb(SqlParam p)
        {
            var value = p.Value;
            if (value == null) return DBNull.Value;
            if (p.DbType == KDDbType.udt_inttable || p.DbType == KDDbType.udt_varchartable)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(value);
            }
            if (value is char || value is Enum) return value is Enum ? (object)Convert.ToInt32(value) : value.ToString();
            if (value is DynamicObject obj) return obj["Id"] ?? DBNull.Value;
            return value;
        }

        /// <summary>Turns what the given SQL Server SQL uses into SQLite: TOP N, DELETE without FROM, DATEDIFF units.</summary>
        public static string Translate(string sql)
        {
            // Only a TOP at the very start of the statement is rewritten, with LIMIT appended at
            // the end: "select top 5 a from t" becomes "select a from t limit 5". A TOP inside a
            // subquery, or written as TOP (5), passes through unchanged, though SQL Server accepts
            // both.
            var top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                sql = "select " + sql.Substring(top.Length) + " limit " + top.Groups[1].Value;
            }
            sql = Regex.Replace(sql, @"^\s*delete\s+(?!from\s)(\w+)", "delete from $1", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"DATEDIFF\s*\(\s*(\w+)\s*,", "DATEDIFF('$1',", RegexOptions.IgnoreCase);
        }

        public static string Format(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);

        /// <summary>Counts the day or minute boundaries crossed from start to end, as SQL Server does.</summary>
        private static long? DateDiff(string unit, object start, object end)
        {
            if (start == null || end == null) return null;
            var a = Convert.ToDateTime(start, CultureInfo.InvariantCulture);
            var b = Convert.ToDateTime(end, CultureInfo.InvariantCulture);
            switch (unit.ToLowerInvariant())
            {
                // Only day and minute units are handled here. Any other unit that SQL Server
                // accepts, such as hour or month, throws NotSupportedException. A day count from
                // 23:59 to 00:01 the next day is 1, because only dates are compared.
                case "dd": case "day": return (long)(b.Date - a.Date).TotalDays;
                case "mi": case "minute": return (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes;
                default: throw new NotSupportedException("DATEDIFF unit " + unit);
            }
        }

        private static DateTime Trunc(DateTime t, long ticks) => new DateTime(t.Ticks - t.Ticks % ticks);
    }
}

namespace Kingdee.BOS
{
    public partial class DataCenter
    {
        /// <summary>Creates the data center's SQLite file anew from the schema script and adds it to the host's list.</summary>
        public static DataCenter Create(string id, string name, string dbFile, string schemaFile, bool mobileEnabled = true)
        {
            if (File.Exists(dbFile)) File.Delete(dbFile);
            All.RemoveAll(d => d.Id == id);
            var dc = new DataCenter { Id = id, Name = name, DbFile = dbFile, MobileEnabled = mobileEnabled };
            using (var conn = App.Data.Db.Open(dbFile))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = File.ReadAllText(schemaFile);
                cmd.ExecuteNonQuery();
            }
            All.Add(dc);
            return dc;
        }
    }
}
