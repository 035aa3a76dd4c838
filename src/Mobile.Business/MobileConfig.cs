/*
 * Holds the mobile configuration: service host, state flags, which platforms get messages, and the
 * light-app resend limit and log retention.
 */
namespace Kingdee.BOS.Mobile.Business
{
    /// <summary>
    /// 移动配置
    /// </summary>
    public class MobileConfig
    {
        public string ServiceHost { get; set; }
        /// <summary>
        /// 未配置服务地址
        /// </summary>
        public bool IsNew { get; set; }
        /// <summary>
        /// 当前数据中心不是配置的数据中心（备份库）
        /// </summary>
        public bool IsBak { get; set; }
        public bool SendYzjMsg { get; set; }
        public bool SendWXMsg { get; set; }
        public bool SendDDMsg { get; set; }
        public bool SendOOMsg { get; set; }
        public bool SendLightAppMsg { get; set; }
        public bool ResendLightAppMsg { get; set; }
        /// <summary>
        /// Whole numbers; the units are not given in this class.
        /// </summary>
        public int ResendLightAppMsgTimeLimit { get; set; }
        public int LightAppMsgLogRetentionDays { get; set; }
    }
}
