using System;
using System.IO;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh data center per test, created from the schema that ships with src/.</summary>
    internal static class TestHost
    {
        private static int _count;

        public static Context NewContext(long userId = 100001)
        {
            var id = "test" + Interlocked.Increment(ref _count);
            var file = Path.Combine(Path.GetTempPath(), $"mobile-tests-{System.Diagnostics.Process.GetCurrentProcess().Id}-{id}.db");
            DataCenter.Create(id, id, file, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
            return new Context { DBId = id, UserId = userId };
        }

        /// <summary>Runs SQL whose parameters are @p0, @p1, ... in the order of the values.</summary>
        public static int Sql(Context ctx, string sql, params object[] values)
        {
            return DBUtils.Execute(ctx, sql, values.Select((v, i) => new SqlParam("@p" + i, v is string[]? KDDbType.udt_varchartable : KDDbType.String, v)).ToArray());
        }

        public static T Scalar<T>(Context ctx, string sql, params object[] values)
        {
            return DBUtils.ExecuteScalar(ctx, sql, default(T), values.Select((v, i) => new SqlParam("@p" + i, KDDbType.String, v)).ToArray());
        }
    }
}
