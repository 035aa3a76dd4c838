/*
 * Fails the check when the enterprise id FEID is absent or blank in the "XunTongConfig" running
 * variable. GetMId exposes that lookup to other callers.
 */
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 站外消息ID检测
    /// </summary>
    public class CheckMID : AbstractCheckItem
    {
        /// <summary>
        /// 检测站外消息ID
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            var mid = GetMId(this);
            if (string.IsNullOrWhiteSpace(mid))
            {
                // Only a failure is recorded; when an id is present, _result keeps the value it
                // had.
                this._result = false;
            }
        }

        /// <summary>
        /// 这是是为了抽取这一段逻辑供其他地方调用
        /// </summary>
        /// <param name="checkItem"></param>
        /// <returns></returns>
        internal static string GetMId(AbstractCheckItem checkItem)
        {
            // Needs Parent, which InitItems sets, and a run in progress. Returns "" when the
            // variable or FEID is missing.
            var xunTongConfig = checkItem.Parent.GetRunningVariable("XunTongConfig");
            if (xunTongConfig != null && xunTongConfig["FEID"] != null)
            {
                return xunTongConfig["FEID"].ToString();
            }
            return "";
        }
    }
}
