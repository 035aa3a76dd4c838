/*
 * Holds one push notification, with a payload, title and description for an app, addressed by user
 * names rather than ids.
 */
namespace Kingdee.BOS.Mobile.Push
{
    /// <summary>
    /// 推送消息
    /// </summary>
    public class PushMessage
    {
        public string Payload { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string AppId { get; set; }
        /// <summary>
        /// 接收人用户名
        /// </summary>
        public string[] UserNames { get; set; }
    }
}
