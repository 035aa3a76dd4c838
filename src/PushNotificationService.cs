/*
 * Exposes mobile push operations to callers. Each method builds a new PushNotificationServer from
 * the given context and passes its input straight to it, so no state is shared between calls.
 */
using Kingdee.BOS.Mobile.App.Core.Push;
using Kingdee.BOS.Mobile.Contract;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core
{
    /// <summary>
    /// 推送服务 (指定人推送)
    /// </summary>
    public class PushNotificationService : IPushNotificationService
    {
        /// <summary>
        /// 发送推送消息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="messages"></param>
        public void Send(Context ctx, Kingdee.BOS.Mobile.Push.PushMessage[] messages) {
            // A separate server instance is created for each send.
            var pushServer = new Kingdee.BOS.Mobile.App.Core.Push.PushNotificationServer(ctx);
            pushServer.Send(messages);
        }

        /// <summary>
        /// Passes the data object to the server unchanged.
        /// </summary>
        public void RegisterEnterPrice(Context ctx, DynamicObject dataObject) {
            var pushServer = new Kingdee.BOS.Mobile.App.Core.Push.PushNotificationServer(ctx);
            pushServer.RegisterEnterPrice(dataObject);
        }
    }
}
