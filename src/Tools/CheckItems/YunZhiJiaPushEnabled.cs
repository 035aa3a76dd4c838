using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 启用云之家推送
    /// </summary>
    public class YunZhiJiaPushEnabled : AbstractCheckItem
    {
        /// <summary>
        /// 检测启用云之家推送
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            // Reads the config the parent stored for this run; FEnabled must be true. An item
            // without a Parent throws.
            var xunTongConfig = Parent.GetRunningVariable("XunTongConfig");
            if (xunTongConfig != null && xunTongConfig["FEnabled"] != null && (bool)xunTongConfig["FEnabled"])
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
