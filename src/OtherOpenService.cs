/*
 * Exposes the other-open-platform contract by creating a new IntegrationService for each call and
 * returning its result unchanged. No state is kept between calls, and exceptions pass through to
 * the caller.
 */
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Mobile.Contract;
using Kingdee.BOS.Mobile.DataEnties;
using Kingdee.BOS.Orm.DataEntity;
using System.Collections.Generic;
using Kingdee.BOS.Mobile.App.Core.OtherOpen;

namespace Kingdee.BOS.Mobile.App.Core
{
    public class OtherOpenService : IOtherOpenService
    {
        public MobileResponse SendMessage(Context ctx, MobileMessage message)
        {
            IntegrationService impl = new IntegrationService();
            return impl.SendMessage(ctx, message);
        }

        public DynamicObject GetAppInfo(Context ctx, int cloudAppId)
        {
            IntegrationService impl = new IntegrationService();
            return impl.GetAppInfo(ctx, cloudAppId);
        }

        public List<string> GetMapOpenIds(Context ctx, string corpId, List<string> userIds)
        {
            IntegrationService impl = new IntegrationService();
            return impl.GetMapOpenIds(ctx, corpId, userIds);
        }
    }
}
