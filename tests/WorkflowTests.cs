/*
 * Checks WorkFlowStatService averages and rankings over approval data, and
 * MessageLogScheduleService pruning of four message-log tables. Approval writes a finished
 * process, its assignment, a link row and an approval item for a user and client type, with
 * durations in minutes. The expected averages can therefore be worked out from the Approval
 * arguments. The schedule tests seed rows aged 1, 20 and 100 days in each log table and count what
 * Run leaves.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.App.Core.Messages;
using Kingdee.BOS.Mobile.Stat;
using Xunit;

namespace Tests
{
    public class WorkflowStatTests
    {
        private readonly Context _ctx = TestHost.NewContext();
        private readonly WorkFlowStatService _service = new WorkFlowStatService();

        /// <summary>A finished process and its assignment, approved by the user on the client type.</summary>
        private void Approval(int id, DateTime created, int procMinutes, int assignMinutes, int userId, int clientType, string procDef = "P1")
        {
            // The process ends procMinutes after creation.
            TestHost.Sql(_ctx, "INSERT INTO v_wf_procinstmg VALUES (@p0, @p1, '1', @p2, @p3)", id, procDef, created, created.AddMinutes(procMinutes));
            TestHost.Sql(_ctx, "INSERT INTO v_wf_assignmg VALUES (@p0, '1', @p1, @p2)", id, created, created.AddMinutes(assignMinutes));
            TestHost.Sql(_ctx, "INSERT INTO v_wf_approvalassignmg VALUES (@p0, @p0)", id);
            // The approval item is stamped at the end of the assignment.
            TestHost.Sql(_ctx, "INSERT INTO v_wf_approvalitemmg VALUES (@p0, @p0, @p1, @p2, '1', @p3)", id, userId, clientType, created.AddMinutes(assignMinutes));
        }

        public WorkflowStatTests()
        {
            TestHost.Sql(_ctx, "INSERT INTO t_sec_user (FUSERID, FNAME) VALUES (1, 'Alice'), (2, 'Bob')");
            TestHost.Sql(_ctx, "INSERT INTO t_wf_procdef_l (FPROCDEFID, FDISPLAYNAME) VALUES ('P1', 'Expense'), ('P2', 'Purchase')");
        }

        [Fact]
        public void GetWorkFlowStat_AveragesAndCountsByClient()
        {
            // Worked numbers: process average (60+180)/2 = 120 and assignment average (20+40)/2 =
            // 30. Client type 8 counts as mobile (20) and type 1 as PC (40), giving 1 mobile
            // approval out of 2.
            Approval(1, DateTime.Now.AddDays(-1), 60, 20, 1, 8);
            Approval(2, DateTime.Now.AddDays(-2), 180, 40, 2, 1);

            var stat = _service.GetWorkFlowStat(_ctx, StatTimeType.Last30Days);

            Assert.Equal(120, stat.ProcAvgCost);
            Assert.Equal(30, stat.AssignAvgCost);
            Assert.Equal(20, stat.MobAvgCost);
            Assert.Equal(40, stat.PCAvgCost);
            Assert.Equal(1, stat.MobHandleTime);
            Assert.Equal(2, stat.AllHandleTime);
        }

        [Fact]
        public void TimeWindows_RollingDaysAndCalendarYear()
        {
            var now = DateTime.Now;
            Approval(1, now.AddDays(-10), 10, 10, 1, 8);
            Approval(2, now.AddDays(-60), 20, 20, 1, 8);
            // Approval 3 falls on the last day of the previous year. It drops out of ThisSeason,
            // and it is too old for the 30- and 90-day windows.
            Approval(3, new DateTime(now.Year - 1, 12, 31, 12, 0, 0), 30, 30, 1, 8);

            // 30 days keeps only the 10-day approval, an average of 10. 90 days adds the 60-day
            // one, giving (10+20)/2 = 15.
            Assert.Equal(10, _service.GetWorkFlowStat(_ctx, StatTimeType.Last30Days).ProcAvgCost);
            Assert.Equal(15, _service.GetWorkFlowStat(_ctx, StatTimeType.Last90Days).ProcAvgCost);
            var year = _service.GetWorkFlowStat(_ctx, StatTimeType.ThisSeason);
            // Early in January, the 10- and 60-day approvals may fall in the previous year, so the
            // expected count is computed rather than fixed.
            var inYear = new[] { now.AddDays(-10), now.AddDays(-60) }.Count(d => d.Year == now.Year);
            Assert.Equal(inYear, year.AllHandleTime);
        }

        [Fact]
        public void GetMaxCostProcs_RanksSlowestFirstAndTakesTheCount()
        {
            Approval(1, DateTime.Now.AddDays(-1), 60, 1, 1, 8, "P1");
            // P2 averages (180+120)/2 = 150 over 2 processes and ranks above P1's 60. A count of 1
            // keeps only Purchase.
            Approval(2, DateTime.Now.AddDays(-1), 180, 1, 1, 8, "P2");
            Approval(3, DateTime.Now.AddDays(-1), 120, 1, 1, 8, "P2");

            var procs = _service.GetMaxCostProcs(_ctx, StatTimeType.Last30Days, 1);

            Assert.Single(procs);
            Assert.Equal("Purchase", procs[0]["FDISPLAYNAME"]);
            Assert.Equal(150.0, Convert.ToDouble(procs[0]["FAvgCostTime"]));
            Assert.Equal(2L, procs[0]["FCount"]);
        }

        [Fact]
        public void GetMaxCostUsers_FiltersByClientType()
        {
            // Alice approves on mobile in 30 minutes and Bob on PC in 90, so All ranks Bob first.
            Approval(1, DateTime.Now.AddDays(-1), 1, 30, 1, 8);
            Approval(2, DateTime.Now.AddDays(-1), 1, 90, 2, 1);

            string Names(StatClientType type) => string.Join(",", _service.GetMaxCostUsers(_ctx, StatTimeType.Last30Days, type, 10).Select(r => r["FNAME"]));

            Assert.Equal("Alice", Names(StatClientType.Mobile));
            Assert.Equal("Bob", Names(StatClientType.PC));
            Assert.Equal("Bob,Alice", Names(StatClientType.All));
        }
    }

    public class MessageLogScheduleTests
    {
        /// <summary>
        /// Kept reports counts in this table order.
        /// </summary>
        private static readonly string[] Tables = { "T_MOB_WFMessageLogs", "T_MOB_WXMessageLogs", "T_MOB_DDMessageLogs", "T_MOB_OOMessageLogs" };
        private readonly Context _ctx = TestHost.NewContext();

        public MessageLogScheduleTests()
        {
            foreach (var table in Tables)
            {
                foreach (var days in new[] { 1, 20, 100 })
                {
                    // Ids combine the table name and age so single rows can be looked up.
                    TestHost.Sql(_ctx, $"INSERT INTO {table} (FID, FCREATEDATE) VALUES (@p0, @p1)", table + days, DateTime.Now.AddDays(-days));
                }
            }
        }

        private string Kept() => string.Join(",", Tables.Select(t => TestHost.Scalar<long>(_ctx, "SELECT COUNT(1) FROM " + t)));

        [Fact]
        public void Run_DeletesLogsOlderThanTheScheduledDays()
        {
            // 30 days keeps the 1- and 20-day rows in every table and removes the 100-day ones.
            new MessageLogScheduleService().Run(_ctx, new Schedule { Parameters = "30" });

            Assert.Equal("2,2,2,2", Kept());
            Assert.Equal(0, TestHost.Scalar<long>(_ctx, "SELECT COUNT(1) FROM T_MOB_DDMessageLogs WHERE FID = 'T_MOB_DDMessageLogs100'"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("0")]
        public void Run_FallsBackTo90DaysForWorkflowAnd15ForOthers(string parameters)
        {
            new MessageLogScheduleService().Run(_ctx, new Schedule { Parameters = parameters });

            Assert.Equal("2,1,1,1", Kept());
        }

        [Fact]
        public void Run_WithoutScheduleDeletesNothing()
        {
            // A null schedule removes nothing.
            new MessageLogScheduleService().Run(_ctx, null);

            Assert.Equal("3,3,3,3", Kept());
        }
    }
}
