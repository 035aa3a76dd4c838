/*
 * Passes only when the XunTongConfig running variable, which the check objects in this document
 * store before running, has an FConnectServerURL equal to the fixed send address, ignoring case;
 * otherwise it fails.
 */
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 云之家服务器地址检测
    /// </summary>
    public class YunZhiJiaServerURL : AbstractCheckItem
    {
        protected override void DoCheck()
        {
            base.DoCheck();
            var xunTongConfig = this.Parent.GetRunningVariable("XunTongConfig");
            // A missing config or a missing field leads to a failed check instead of an exception.
            if (xunTongConfig != null && xunTongConfig["FConnectServerURL"] != null
                && StringUtils.EqualsIgnoreCase(xunTongConfig["FConnectServerURL"].ToString(), "https://kingdee.yunzhijia.com/pubacc/pubsend"))
            {
                _result = true;
                return;
            }
            _result = false;
        }
    }
}
