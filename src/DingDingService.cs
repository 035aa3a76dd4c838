/*
 * Exposes the DingTalk messaging contract by creating a new DingDingMessage for each call and
 * returning its result. No state carries over between calls, and arguments and exceptions pass
 * through unchanged.
 */
using Kingdee.BOS.Mobile.Contract;
using System.Runtime.CompilerServices;
using Kingdee.BOS.Mobile.DataEnties;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Mobile.App.Core.Messages;

namespace Kingdee.BOS.Mobile.App.Core
{
	public class DingDingService : IDingDingService
	{
        public MobileResponse AsyncSend(Context ctx, MobileMessage message)
        {
            var impl = new DingDingMessage();
            return impl.AsyncSend(ctx, message);
        }
        public string GetSendProgress(Context ctx, string agentId, long taskId)
        {
            var impl = new DingDingMessage();
            return impl.GetSendProgress(ctx, agentId, taskId);
        }
        public string GetSendResult(Context ctx, string agentId, long taskId)
        {
            var impl = new DingDingMessage();
            return impl.GetSendResult(ctx, agentId, taskId);
        }

        /// <summary>
        /// Returns null when no configuration row matches the cloud app id, and throws for an id of
        /// 0 or for duplicate rows.
        /// </summary>
        public DynamicObject GetDingDingAppInfo(Context ctx, int cloudAppId)
        {
            var impl = new DingDingMessage();
            return impl.GetDingDingAppInfo(ctx, cloudAppId);
        }
    }
}
