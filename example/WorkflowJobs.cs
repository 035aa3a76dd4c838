/*
 * Seeds two finished workflow instances with their assignments and approval items, prints three
 * statistics over the last 30 days, then fills four message log tables with rows of three ages and
 * runs the log schedule with a 30-day parameter. All dates derive from one captured now, so the
 * ages stay exact during the run. The final loop counts what is left in each table.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.App.Core.Messages;
using Kingdee.BOS.Mobile.Stat;

namespace Example
{
    /// <summary>Workflow statistics and the message log clean-up schedule.</summary>
    internal static class WorkflowJobs
    {
        /// <summary>
        /// Each table gets the same three rows and the same count check.
        /// </summary>
        private static readonly string[] LogTables = { "T_MOB_WFMessageLogs", "T_MOB_WXMessageLogs", "T_MOB_DDMessageLogs", "T_MOB_OOMessageLogs" };

        public static void Run(Context ctx)
        {
            // One timestamp for all seeded rows, so their ages relative to each other stay fixed.
            var now = DateTime.Now;
            // Two finished processes (60 and 180 minutes) and their assignments, one approved on a phone, one on a PC.
            DBUtils.Execute(ctx, "INSERT INTO t_sec_user (FUSERID, FNAME) VALUES (100001, 'Alice'), (100002, 'Bob')");
            // Definition ids P1 and P2 match the "P" + i ids given to the instances below.
            DBUtils.Execute(ctx, "INSERT INTO t_wf_procdef_l (FPROCDEFID, FDISPLAYNAME) VALUES ('P1', 'Expense claim'), ('P2', 'Purchase order')");
            // i = 1: created 2 days ago, finished after 60 minutes, assignment done after 30; i =
            // 2: created 4 days ago, finished after 180 minutes, assignment done after 90.
            for (int i = 1; i <= 2; i++)
            {
                var created = now.AddDays(-2 * i);
                var minutes = i == 1 ? 60 : 180;
                DBUtils.Execute(ctx, "INSERT INTO v_wf_procinstmg (FPROCINSTID, FPROCDEFID, FSTATUS, FCREATETIME, FCOMPLETETIME) VALUES (@Id, @Def, '1', @Created, @Done)",
                    new SqlParam("@Id", KDDbType.Int32, i), new SqlParam("@Def", KDDbType.String, "P" + i),
                    new SqlParam("@Created", KDDbType.DateTime, created), new SqlParam("@Done", KDDbType.DateTime, created.AddMinutes(minutes)));
                DBUtils.Execute(ctx, "INSERT INTO v_wf_assignmg (FASSIGNID, FSTATUS, FCREATETIME, FCOMPLETEDTIME) VALUES (@Id, '1', @Created, @Done)",
                    new SqlParam("@Id", KDDbType.Int32, i), new SqlParam("@Created", KDDbType.DateTime, created), new SqlParam("@Done", KDDbType.DateTime, created.AddMinutes(minutes / 2)));
                // The same id links approval item i to approval assignment i and that to
                // assignment i.
                DBUtils.Execute(ctx, "INSERT INTO v_wf_approvalassignmg (FAPPROVALASSIGNID, FASSIGNID) VALUES (@Id, @Id)", new SqlParam("@Id", KDDbType.Int32, i));
                // The receiver is user 100000 + i, so 100001 and 100002.
                DBUtils.Execute(ctx, "INSERT INTO v_wf_approvalitemmg (FAPPROVALITEMID, FAPPROVALASSIGNID, FRECEIVERID, FCLIENTTYPE, FSTATUS, FCOMPLETEDTIME) VALUES (@Id, @Id, @User, @Client, '1', @Done)",
                    new SqlParam("@Id", KDDbType.Int32, i), new SqlParam("@User", KDDbType.Int32, 100000 + i),
                    new SqlParam("@Client", KDDbType.Int32, i == 1 ? 8 : 1), new SqlParam("@Done", KDDbType.DateTime, created.AddMinutes(minutes / 2)));
            }

            var service = new WorkFlowStatService();
            Program.Print("GetWorkFlowStat(Last30Days)", service.GetWorkFlowStat(ctx, StatTimeType.Last30Days));
            Program.Print("GetMaxCostProcs(Last30Days, 5)", service.GetMaxCostProcs(ctx, StatTimeType.Last30Days, 5));
            // The last argument limits each list to at most 5 entries.
            Program.Print("GetMaxCostUsers(Last30Days, Mobile, 5)", service.GetMaxCostUsers(ctx, StatTimeType.Last30Days, StatClientType.Mobile, 5));

            // Message logs 1, 20 and 100 days old; the schedule keeps logs for 30 days.
            foreach (var table in LogTables)
            {
                // Ids are the table name plus the age, for example "T_MOB_WFMessageLogs20".
                foreach (var days in new[] { 1, 20, 100 })
                {
                    DBUtils.Execute(ctx, $"INSERT INTO {table} (FID, FCREATEDATE) VALUES (@Id, @Date)",
                        new SqlParam("@Id", KDDbType.String, table + days), new SqlParam("@Date", KDDbType.DateTime, now.AddDays(-days)));
                }
            }
            // The retention period is passed as the text "30".
            new MessageLogScheduleService().Run(ctx, new Schedule { Parameters = "30" });
            foreach (var table in LogTables)
            {
                // "of 3" holds because exactly three rows were inserted per table.
                Console.WriteLine($"MessageLogScheduleService.Run(\"30\"): {table} keeps {DBUtils.ExecuteScalar(ctx, "SELECT COUNT(1) FROM " + table, 0)} of 3 rows");
            }
        }
    }
}
