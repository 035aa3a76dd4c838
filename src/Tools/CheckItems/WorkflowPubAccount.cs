/*
 * Fails when the public account fetched with id 100 is missing or has a blank AccountID or
 * ACCOUNTKEY. When all are present, _result keeps its prior value.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 工作流公众号
    /// </summary>
    public class WorkflowPubAccount : AbstractCheckItem
    {
        /// <summary>
        /// 检测工作流公众号
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            this.CheckWorkflowAccount();
        }

        /// <summary>
        /// 检查工作流公众号
        /// </summary>
        private void CheckWorkflowAccount()
        {
            var service = ServiceHelper.GetService<IPublicAccountService>();
            // The account is loaded through IPublicAccountService using this item's context.
            var paccount = service.GetPublicAccountByID(this._context, 100);
            if (paccount == null)
            {
                this._result = false;
                return;
            }
            // For both fields, null and whitespace-only values count as blank.
            if (paccount["AccountID"] == null || string.IsNullOrWhiteSpace(paccount["AccountID"].ToString()))
            {
                this._result = false;
                return;
            }
            if (paccount["ACCOUNTKEY"] == null || string.IsNullOrWhiteSpace(paccount["ACCOUNTKEY"].ToString()))
            {
                this._result = false;
                return;
            }
        }
    }
}
