/*
 * Exposes workflow statistics by creating a new WorkFlowDataService for each call and forwarding
 * the time type, client type and row count. Because each call gets its own instance, the time
 * window that the service keeps in fields is never shared between calls, and each result depends
 * only on that call's arguments and the current time.
 */
using Kingdee.BOS.Mobile.App.Core.StatData;
using Kingdee.BOS.Mobile.Stat;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Mobile.Contract;

namespace Kingdee.BOS.Mobile.App.Core
{
    public class WorkFlowStatService : IWorkFlowStatService
    {
        public WorkFlowStat GetWorkFlowStat(Context ctx, StatTimeType timeType)
        {
            WorkFlowDataService wfStatServer = new WorkFlowDataService(ctx);
            return wfStatServer.GetWorkFlowStat(timeType);
        }

        public DynamicObjectCollection GetMaxCostProcs(Context ctx, StatTimeType timeType, int count)
        {
            WorkFlowDataService wfStatServer = new WorkFlowDataService(ctx);
            return wfStatServer.GetMaxCostProcs(timeType, count);
        }

        public DynamicObjectCollection GetMaxCostUsers(Context ctx, StatTimeType timeType, Kingdee.BOS.Mobile.Stat.StatClientType clientType, int count)
        {
            WorkFlowDataService wfStatServer = new WorkFlowDataService(ctx);
            return wfStatServer.GetMaxCostUsers(timeType, clientType, count);
        }
    }
}
