/*
 * Carries one outgoing mobile message with its target app, recipients and link content, plus the
 * error code and message that come back from sending it.
 */
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.DataEnties
{
    /// <summary>
    /// 移动消息
    /// </summary>
    public class MobileMessage
    {
        /// <summary>
        /// 轻应用Id
        /// </summary>
        public int CloudAppId { get; set; }
        /// <summary>
        /// 轻应用信息，为空时按CloudAppId查询
        /// </summary>
        public DynamicObject AppInfo { get; set; }
        /// <summary>
        /// 接收消息的用户Id
        /// </summary>
        public List<string> Users { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string MessageUrl { get; set; }
        public string PicUrl { get; set; }
        public string SourceType { get; set; }
        public string SourceId { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// UseridList, AppId and AgentId are separate string fields, and nothing here keeps them in
        /// step with Users or CloudAppId.
        /// </summary>
        public string UseridList { get; set; }
        public string AppId { get; set; }
        public string AgentId { get; set; }
    }

    /// <summary>
    /// 移动消息发送结果
    /// </summary>
    public class MobileResponse
    {
        /// <summary>
        /// Errcode is a long, as in the DingTalk response types, so codes copy over without
        /// conversion.
        /// </summary>
        public long Errcode { get; set; }
        public string Errmsg { get; set; }
    }
}
