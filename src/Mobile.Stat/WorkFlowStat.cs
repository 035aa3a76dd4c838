/*
 * Carries workflow statistics as plain data: four average costs and two approval counts, plus two
 * enums naming the time range and the client type a statistic covers; nothing here computes them.
 */
namespace Kingdee.BOS.Mobile.Stat
{
    /// <summary>
    /// 工作流统计结果，平均耗时以分钟计
    /// </summary>
    public class WorkFlowStat
    {
        public double ProcAvgCost { get; set; }
        public double AssignAvgCost { get; set; }
        public double MobAvgCost { get; set; }
        public double PCAvgCost { get; set; }
        /// <summary>
        /// 移动端处理的审批数
        /// </summary>
        public int MobHandleTime { get; set; }
        /// <summary>
        /// 所有客户端处理的审批数
        /// </summary>
        public int AllHandleTime { get; set; }
    }

    /// <summary>
    /// 统计时间范围
    /// </summary>
    public enum StatTimeType
    {
        Last30Days,
        Last90Days,
        /// <summary>
        /// ThisSeason is the only range not named by a fixed count of days.
        /// </summary>
        ThisSeason
    }

    /// <summary>
    /// 统计客户端类型
    /// </summary>
    public enum StatClientType
    {
        All,
        Mobile,
        PC
    }
}
