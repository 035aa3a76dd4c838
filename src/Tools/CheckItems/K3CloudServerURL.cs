using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// BOS系统URL地址是否有效
    /// </summary>
    /// <remarks>
    /// url 必需是http://或者https://开头；
    /// </remarks>
    public class K3CloudServerURL : AbstractCheckItem
    {
        /// <summary>
        /// 检测BOS系统URL地址
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            var xunTongConfig = Parent.GetRunningVariable("XunTongConfig");
            if (xunTongConfig != null && xunTongConfig["FCloudServiceHost"] != null && xunTongConfig["FCloudServiceHost"].ToString().Length > 8)
            {
                var str = xunTongConfig["FCloudServiceHost"].ToString();
                // Only the scheme prefix is checked, case-insensitively; the rest of the URL is
                // not validated.
                if (StringUtils.EqualsIgnoreCase(str.Substring(0, 7), "http://") || StringUtils.EqualsIgnoreCase(str.Substring(0, 8), "https://"))
                {
                    this._result = true;
                }
                else
                {
                    this._result = false;
                }
            }
            else
            {
                this._result = false;
            }
        }
    }
}
