/*
 * A scheduled job that deletes old rows from the T_MOB_WFMessageLogs, T_MOB_WXMessageLogs,
 * T_MOB_DDMessageLogs and T_MOB_OOMessageLogs tables. Run reads a day count from the schedule's
 * parameter text and removes rows whose FCREATEDATE is at least that many days back. Each delete's
 * affected-row count is written to the info log.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Log;
using System;

namespace Kingdee.BOS.Mobile.App.Core.Messages
{
    /// <summary>
    /// 定时任务服务
    /// </summary>
    public class MessageLogScheduleService : IScheduleService
    {
        /// <summary>
        /// A null schedule does nothing.
        /// </summary>
        public void Run(Context ctx, Schedule schedule)
        {
            if (schedule != null)
            {
                // The same parameter text feeds both counts. For example, "30" gives 30 days for
                // every table, while an empty, non-numeric or non-positive value makes TryParse
                // yield 0, so the workflow table keeps 90 days and the others keep 15.
                int day = -1;
                int.TryParse(schedule.Parameters, out day);
                day = day > 0 ? day : 15;

                int wfDay = -1;
                int.TryParse(schedule.Parameters, out wfDay);
                wfDay = wfDay > 0 ? wfDay : 90;

                // The deletes run in sequence, so an exception in one stops the ones after it.
                ClearWFMessageLog(ctx, wfDay);
                ClearWXMessageLog(ctx, day);
                ClearDDMessageLog(ctx, day);
                ClearOOMessageLog(ctx, day);
            }

        }

        /// <summary>
        /// 清除工作流日志。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="day"></param>
        private void ClearWFMessageLog(Context ctx, int day)
        {
            // DATEDIFF with dd counts day boundaries crossed, not elapsed hours. With day 15, a
            // row created late on one day is deleted once the date is 15 days later, whatever the
            // time.
            var sql = @"delete T_MOB_WFMessageLogs where DATEDIFF(dd,FCREATEDATE,GETDATE()) >= @day ";

            var param = new SqlParam("@day", KDDbType.Int32, day);
            var eff = DBUtils.Execute(ctx, sql, param);
            LoggerWithContext.Info(ctx, "MobileBOS", "ClearWFMessageLog End:" + eff);
        }

        /// <summary>
        /// 清除微信日志。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="day"></param>
        private void ClearWXMessageLog(Context ctx, int day)
        {
            var sql = @"delete T_MOB_WXMessageLogs where DATEDIFF(dd,FCREATEDATE,GETDATE()) >= @day ";
            
            var param = new SqlParam("@day", KDDbType.Int32, day);
            var eff =  DBUtils.Execute(ctx, sql, param);
            LoggerWithContext.Info(ctx, "MobileBOS", "ClearWXMessageLog End:" + eff);
        }

        /// <summary>
        /// 清除钉钉日志。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="day"></param>
        private void ClearDDMessageLog(Context ctx, int day)
        {

            var sql = @"delete T_MOB_DDMessageLogs where DATEDIFF(dd,FCREATEDATE,GETDATE()) >= @day ";
            
            var param = new SqlParam("@day", KDDbType.Int32, day);
            var eff =  DBUtils.Execute(ctx, sql, param);
            LoggerWithContext.Info(ctx, "MobileBOS", "ClearDDMessageLog End:" + eff);
        }

        /// <summary>
        /// 清除其它平台日志。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="day"></param>
        private void ClearOOMessageLog(Context ctx, int day)
        {
            var sql = @"delete T_MOB_OOMessageLogs where DATEDIFF(dd,FCREATEDATE,GETDATE()) >= @day ";
            
            var param = new SqlParam("@day", KDDbType.Int32, day);
            var eff =  DBUtils.Execute(ctx, sql, param);
            LoggerWithContext.Info(ctx, "MobileBOS", "ClearOOMessageLog End:" + eff);
        }
    }
}
