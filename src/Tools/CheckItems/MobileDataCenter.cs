/*
 * Passes only when the current context's database id is among the mobile-enabled data centers
 * returned by the data-center service.
 */
namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 启用移动账套的检测
    /// </summary>
    public class MobileDataCenter : AbstractCheckItem
    {
        /// <summary>
        /// 检测启用移动账套
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            try
            {
                var mobileDataCenterList = Kingdee.BOS.Contracts.ServiceFactory.GetDataCenterService("").GetMobileDataCenterList("");
                // A null or empty list fails.
                if (mobileDataCenterList == null || mobileDataCenterList.Count == 0)
                {
                    this._result = false;
                    return;
                }
                else
                {
                    // Starts as a failure and flips to true on the first Id that equals
                    // _context.DBId, then stops.
                    this._result = false;
                    foreach (var item in mobileDataCenterList)
                    {
                        if (item.Id == this._context.DBId)
                        {
                            this._result = true;
                            return;
                        }
                    }
                }
            }
            catch
            {
                // Any service error fails the check instead of propagating.
                this._result = false;
            }
        }
    }
}
