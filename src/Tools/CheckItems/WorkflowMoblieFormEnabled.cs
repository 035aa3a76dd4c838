/*
 * Fails unless the mobile-form config row for the holding row's bill type has FISUSEMOBILE equal
 * to "1".
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 工作流的表单是否允许移动端查看
    /// </summary>
    public class WorkflowMoblieFormEnabled : AbstractCheckItem
    {
        /// <summary>
        /// 检测移动表单开关
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            var entryObj = ItemObject.Parent as DynamicObject;
            var objectTypeId = entryObj["FObjectType_Id"].ToString();
            var param = new SqlParam("@FBILLTYPE", KDDbType.String, objectTypeId);
            // "-1" is the fallback when no row is found, so a missing config fails just as "0"
            // does.
            var r = DBUtils.ExecuteScalar<string>(_context, this.sql, "-1", param);
            // This is a string comparison, so the stored value must read exactly "1".
            if (r != "1")
            {
                this._result = false;
            }
        }

        private string sql = "select FISUSEMOBILE from T_BAS_MobileFormConfig where FBILLTYPE = @FBILLTYPE AND FFORMID = 'BAS_MobileFormConfig'";

    }
}
