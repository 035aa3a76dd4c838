using System;
using System.IO;
using Kingdee.BOS;

namespace Example
{
    /// <summary>Does the host server's part: creates the data center, puts in demo rows and calls each service job once.</summary>
    internal static class Program
    {
        private static void Main()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            DataCenter.Create("demo", "Demo data center", Path.Combine(dir, "demo.db"), Path.Combine(dir, "Schema.sql"));
            var ctx = new Context { DBId = "demo", UserId = 100001 };

            WorkflowJobs.Run(ctx);
            ConsoleJobs.Run(ctx);
            ContactJobs.Run(ctx);
            MessageJobs.Run(ctx);
            PushJobs.Run(ctx);
            CheckJobs.Run(ctx);
        }

        internal static void Print(string title, object value)
        {
            Console.WriteLine(title + ": " + Kingdee.BOS.JSON.KDObjectConverter.SerializeObject(value));
        }
    }
}
