/*
 * Checks that exactly one user in T_SEC_user has the mobile number from the row holding this item.
 * When phone encryption is on in the user option config, the comparison uses the SHA-256 column.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.UserManager;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// K3 用户手机号
    /// </summary>
    public class K3CloudUserMobile : AbstractCheckItem
    {
        /// <summary>
        /// Default query, comparing against the plain phone column.
        /// </summary>
        string sql = "select count(1) FCount from T_SEC_user where FPHONE = @FPHONE";
        /// <summary>
        /// 检测K3 用户手机号
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            // ItemObject.Parent is the row that holds this item. A row with no FMobileNo is
            // skipped without changing _result.
            var entryObj = ItemObject.Parent as DynamicObject;
            if (entryObj["FMobileNo"] != null)
            {
                var mobileNo = entryObj["FMobileNo"].ToString();
                var param = new SqlParam("@FPHONE", KDDbType.String, mobileNo);
                UserOptionConfig userOptionConfig = ServiceFactory.GetUserXunTongService(this._context).GetUserOperationConfig(this._context);
                // With encryption on, the number is hashed and compared with FPHONE_SHA instead of
                // FPHONE.
                if (userOptionConfig.UserPhoneEncry)
                {
                    mobileNo = AesEncrypUtils.GetSha256Hash(mobileNo);
                    sql = "select count(1) FCount from T_SEC_user where FPHONE_SHA = @FPHONE";
                    param = new SqlParam("@FPHONE", KDDbType.String, mobileNo);
                }

                var r = DBUtils.ExecuteScalar<int>(_context, sql, 0, param);
                // Both zero matches and duplicates fail; for example, a number shared by two users
                // gives 2.
                if (r != 1)
                {
                    this._result = false;
                }
            }
        }
    }
}
