/*
 * Passes only when FConnectContentType in the "XunTongConfig" running variable equals
 * "application/json", ignoring case.
 */
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 云之家Body类型
    /// </summary>
    public class YunZhiJiaContentType : AbstractCheckItem
    {
        /// <summary>
        /// 检测云之家Body类型
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            var xunTongConfig = Parent.GetRunningVariable("XunTongConfig");
            // Whole-string comparison: "Application/JSON" passes, while "application/json;
            // charset=utf-8" fails, as does a missing config.
            if (xunTongConfig != null && xunTongConfig["FConnectContentType"] != null && StringUtils.EqualsIgnoreCase(xunTongConfig["FConnectContentType"].ToString(), "application/json"))
            {
                this._result = true;
            }
            else
            {
                this._result = false;
            }
        }
    }
}
