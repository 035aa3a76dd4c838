/*
 * Fails when T_BAS_MobileFormConfig has no BAS_MobileFormConfig row for the bill type in
 * FObjectType_Id of the row holding this item.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    ///  工作流的移动表单（移动协同表单）
    /// </summary>
    public class WorkflowMoblieForm : AbstractCheckItem
    {
        /// <summary>
        /// 检查是否配置了移动表单
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            var entryObj = ItemObject.Parent as DynamicObject;
            // A null FObjectType_Id throws here.
            var objectTypeId = entryObj["FObjectType_Id"].ToString();
            var param = new SqlParam("@FBILLTYPE", KDDbType.String, objectTypeId);
            var r = DBUtils.ExecuteScalar<int>(_context, this.sql, 0, param);
            // Any count above zero leaves _result unchanged.
            if (r == 0)
            {
                this._result = false;
            }
        }

        private string sql = "select count(1) from T_BAS_MobileFormConfig where FBILLTYPE = @FBILLTYPE AND FFORMID = 'BAS_MobileFormConfig'";
    }
}
