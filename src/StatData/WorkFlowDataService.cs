/*
 * Computes workflow statistics for a time window chosen by a StatTimeType. Each public method
 * first calls InitDateTime, which sets the _starttime and _endtime fields. It then passes that
 * window to private methods that run SQL against the workflow views and return averages in
 * minutes, counts or ranked rows. A row falls in the window when its time is at or after the start
 * and before the end. Because the window lives in fields, the set-then-query order matters, and
 * concurrent calls on one instance would share it.
 */
using Kingdee.BOS.AppServer;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Mobile.Stat;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.Mobile.App.Core.StatData
{
    internal class WorkFlowDataService : AppServerObject
    {
        /// <summary>
        /// Both fields start at construction time, so a window that InitDateTime never sets is
        /// empty under the half-open filters.
        /// </summary>
        private DateTime _starttime = DateTime.Now;
        private DateTime _endtime = DateTime.Now;

        internal WorkFlowDataService(Context ctx) : base(ctx)
        { }

        public WorkFlowStat GetWorkFlowStat(StatTimeType timeType)
        {
            InitDateTime(timeType);

            WorkFlowStat result = new WorkFlowStat();

            // Each of the four averages runs its own query over the same window: process
            // instances, assignments, and assignments split by whether an approval item has client
            // type 8.
            result.ProcAvgCost = GetProcAvgCostTime(_starttime, _endtime);
            result.AssignAvgCost = GetAssignAvgCostTime(_starttime, _endtime);
            result.MobAvgCost = GetMobAvgCostTime(_starttime, _endtime);
            result.PCAvgCost = GetPCAvgCostTime(_starttime, _endtime);

            // 计算客户端处理效率
            Dictionary<int, int> dict = GetClientHandleTime(_starttime, _endtime);
            // Client type 8 is mobile, as the note in GetClientHandleTime says; MobHandleTime is
            // 0 if no such rows exist.
            result.MobHandleTime = dict.Where(t => t.Key == 8).Sum(o => o.Value);
            // Both figures count completed approval items rather than time; e.g. counts {8: 30, 2:
            // 70} give MobHandleTime 30 and AllHandleTime 100.
            result.AllHandleTime = dict.Sum(o => o.Value);

            return result;
        }

        private double GetProcAvgCostTime(DateTime starttime, DateTime endtime)
        {
            // Averages the absolute minute difference between creation and completion for process
            // instances with status '1' that were created in the window, rounds it to whole
            // minutes and multiplies by 1.00; e.g. runs of 10 and 20 minutes give 15.
            string sqlString = @"select ROUND(avg(ABS(DATEDIFF(mi,t.fcreatetime,t.fcompletetime))),0) * 1.00  as FAvgCostTime  from v_wf_procinstmg t where fstatus = '1' and fcreatetime >= @FSTARTTIME and fcreatetime < @FENDTIME ";
            return DBUtils.ExecuteScalar<double>(this.Context, sqlString, 0, new SqlParam("@FSTARTTIME", KDDbType.DateTime, starttime), new SqlParam("@FENDTIME", KDDbType.DateTime, endtime));
        }

        private double GetAssignAvgCostTime(DateTime starttime, DateTime endtime)
        {
            // Same calculation over assignments, which use fcompletedtime instead of
            // fcompletetime.
            string sqlString = @"select ROUND(avg(ABS(DATEDIFF(mi,t.fcreatetime,t.fcompletedtime))),0) * 1.00  as FAvgCostTime  from v_wf_assignmg t where fstatus = '1' and fcreatetime >= @FSTARTTIME and fcreatetime < @FENDTIME ";
            return DBUtils.ExecuteScalar<double>(this.Context, sqlString, 0, new SqlParam("@FSTARTTIME", KDDbType.DateTime, starttime), new SqlParam("@FENDTIME", KDDbType.DateTime, endtime));
        }

        private double GetMobAvgCostTime(DateTime starttime, DateTime endtime)
        {
            // The joins reach each assignment's approval items, and only items with client type 8
            // count; an assignment with several such items is counted once per item.
            string sqlString = @"select ROUND(avg(ABS(DATEDIFF(mi,t.fcreatetime,t.fcompletedtime))),0) * 1.00  as FAvgCostTime  from v_wf_assignmg t inner join v_wf_approvalassignmg a on t.fassignId = a.fassignId  inner join v_wf_approvalitemmg i on i.FAPPROVALASSIGNID = a.FAPPROVALASSIGNID  where t.fstatus = '1' and i.FClientType = 8 and fcreatetime >= @FSTARTTIME and fcreatetime < @FENDTIME ";
            return DBUtils.ExecuteScalar<double>(this.Context, sqlString, 0, new SqlParam("@FSTARTTIME", KDDbType.DateTime, starttime), new SqlParam("@FENDTIME", KDDbType.DateTime, endtime));
        }

        private double GetPCAvgCostTime(DateTime starttime, DateTime endtime)
        {
            // The complement of the mobile average: items with any client type other than 8.
            string sqlString = @"select ROUND(avg(ABS(DATEDIFF(mi,t.fcreatetime,t.fcompletedtime))),0) * 1.00  as FAvgCostTime  from v_wf_assignmg t inner join v_wf_approvalassignmg a on t.fassignId = a.fassignId  inner join v_wf_approvalitemmg i on i.FAPPROVALASSIGNID = a.FAPPROVALASSIGNID  where t.fstatus = '1' and i.FClientType <> 8 and fcreatetime >= @FSTARTTIME and fcreatetime < @FENDTIME ";
            return DBUtils.ExecuteScalar<double>(this.Context, sqlString, 0, new SqlParam("@FSTARTTIME", KDDbType.DateTime, starttime), new SqlParam("@FENDTIME", KDDbType.DateTime, endtime));
        }

        private Dictionary<int, int> GetClientHandleTime(DateTime starttime, DateTime endtime)
        {
            // 8 移动
            Dictionary<int, int> dict = new Dictionary<int, int>();

            // Unlike the averages, this filters on completion time. Grouping by FClientType keeps
            // the keys unique, so the Add below never meets a duplicate.
            string sqlString = @"select t.FClientType, count(1) as FCount from v_wf_approvalitemmg t where fstatus = '1' and fcompletedtime >= @FSTARTTIME and fcompletedtime < @FENDTIME group by t.FClientType ";
            List<SqlParam> sqlParams = new List<SqlParam> {
                new SqlParam("@FSTARTTIME", KDDbType.DateTime, starttime),
                new SqlParam("@FENDTIME", KDDbType.DateTime, endtime)
            };
            using (IDataReader dataReader = DBUtils.ExecuteReader(this.Context, sqlString, sqlParams))
            {
                while (dataReader.Read())
                {
                    // The client type is converted from whatever numeric type the column returns,
                    // while the count is read directly as Int32.
                    dict.Add(Convert.ToInt32(dataReader.GetValue(0)), dataReader.GetInt32(1));
                }
                dataReader.Close();
            }

            return dict;
        }

        public DynamicObjectCollection GetMaxCostProcs(StatTimeType timeType, int count)
        {
            InitDateTime(timeType);
            return GetMaxCostProcs(_starttime, _endtime, count);
        }

        private DynamicObjectCollection GetMaxCostProcs(DateTime starttime, DateTime endtime, int count)
        {
            // count is written into the SQL text as the TOP value. Processes are grouped by
            // display name and ordered by average minutes, longest first; no ABS is applied here,
            // so a negative difference lowers the average.
            string sqlString = @"select top " + count + " l.fdisplayname, ROUND(avg(DATEDIFF(mi,t.fcreatetime,t.fcompletetime)),0) * 1.00  as FAvgCostTime, Count(1) FCount  from v_wf_procinstmg t  left join t_wf_procdef_l l on t.fprocdefid = l.fprocdefid  where t.fstatus = '1' and fcreatetime >= @FSTARTTIME and fcreatetime < @FENDTIME  group by l.fdisplayname order by avg(DATEDIFF(mi,t.fcreatetime,t.fcompletetime)) desc ";
            return DBUtils.ExecuteDynamicObject(this.Context, sqlString, null, null, CommandType.Text, new SqlParam("@FSTARTTIME", KDDbType.DateTime, starttime), new SqlParam("@FENDTIME", KDDbType.DateTime, endtime));
        }

        public DynamicObjectCollection GetMaxCostUsers(StatTimeType timeType, StatClientType clientType, int count)
        {
            InitDateTime(timeType);

            return GetMaxCostUsers(_starttime, _endtime, clientType, count);
        }

        private DynamicObjectCollection GetMaxCostUsers(DateTime starttime, DateTime endtime, StatClientType clientType, int count)
        {
            // Any other client type leaves the filter empty, which ranks users across all clients.
            string clientFilter = "";
            switch (clientType)
            {
                case StatClientType.Mobile:
                    clientFilter = " and i.FClientType = 8 ";
                    break;
                case StatClientType.PC:
                    clientFilter = " and i.FClientType <> 8 ";
                    break;
                default:
                    break;
            }

            // Rows are grouped by the user name from t_sec_user, so users who share a name are
            // merged into one row.
            string sqlString = @"select top " + count + @" u.fname, ROUND(avg(DATEDIFF(mi,t.fcreatetime,t.fcompletedtime)),0) * 1.00  as FAvgCostTime, Count(1) FCount  from v_wf_assignmg t inner join v_wf_approvalassignmg a on t.fassignId = a.fassignId  inner join v_wf_approvalitemmg i on i.fapprovalassignid = a.fapprovalassignid  inner join t_sec_user u on i.FRECEIVERID = u.fuserid  where t.fstatus = '1' and fcreatetime >= @FSTARTTIME and fcreatetime < @FENDTIME " + clientFilter + " group by u.fname order by avg(DATEDIFF(mi,t.fcreatetime,t.fcompletedtime)) desc ";
            var result = DBUtils.ExecuteDynamicObject(this.Context, sqlString, null, null, CommandType.Text, new SqlParam("@FSTARTTIME", KDDbType.DateTime, starttime), new SqlParam("@FENDTIME", KDDbType.DateTime, endtime));
            return result;
        }

        /// <summary>
        /// Sets the window from the current time; e.g. Last90Days covers the moment 90 days before
        /// the call up to the call itself.
        /// </summary>
        private void InitDateTime(StatTimeType timeType)
        {
            switch (timeType)
            {
                case StatTimeType.Last30Days:
                    _starttime = DateTime.Now.AddDays(-30);
                    _endtime = DateTime.Now;
                    break;
                case StatTimeType.Last90Days:
                    _starttime = DateTime.Now.AddDays(-90);
                    _endtime = DateTime.Now;
                    break;
                case StatTimeType.ThisSeason:
                    // 按自然年计算
                    int year = DateTime.Now.Year;
                    _starttime = new DateTime(year, 1, 1);
                    // The end is the first instant of the next year, so the half-open filter
                    // covers the whole current year.
                    _endtime = new DateTime(year + 1, 1, 1);
                    break;
                // Any other value keeps the window from the previous call, or the empty
                // construction-time window on a new instance.
                default:
                    break;
            }
        }
    }
}
