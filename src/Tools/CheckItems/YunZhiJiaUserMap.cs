/*
 * Checks that the mobile number on the owning row matches exactly one user-mapping record. When
 * the user option config turns on phone encryption, the SHA-256 hash of the number is matched
 * instead of the plain number. A row without FMobileNo runs no query and leaves the result
 * untouched.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 云之家配置 - 用户映射
    /// </summary>
    public class YunZhiJiaUserMap: AbstractCheckItem
    {
        private string sql = "select count(1) from T_SEC_XTuserMap where FPHONE = @FPHONE";

        protected override void DoCheck()
        {
            base.DoCheck();
            var parent = ItemObject.Parent as DynamicObject;
            if (parent["FMobileNo"] != null)
            {
                //转换为string
                string phone = parent["FMobileNo"].ToString();
                SqlParam[] pars = new SqlParam[]
                {
                    new SqlParam("@FPHONE", KDDbType.AnsiString, phone)
                };
                var userOptionConfig = Contracts.ServiceFactory.GetUserXunTongService(_context).GetUserOperationConfig(_context);
                // The hash is matched against the FPHONE_SHA column under the same parameter name,
                // so the query and parameter pair are swapped together.
                if (userOptionConfig.UserPhoneEncry)
                {
                    //手机号哈希
                    var encrypPhone = AesEncrypUtils.GetSha256Hash(phone);
                    sql = "select count(1) from T_SEC_XTuserMap where FPHONE_SHA = @FPHONE";
                    pars = new SqlParam[]
                    {
                    new SqlParam("@FPHONE", KDDbType.AnsiString, encrypPhone)
                    };
                }
                // ExecuteScalar is given 0 as its default value.
                var count = DBUtils.ExecuteScalar<int>(_context, sql, 0, pars);
                // Zero matches and duplicates, such as a count of 2, both fail; a count of exactly
                // 1 passes by leaving _result as it is.
                if (count != 1)
                {
                    _result = false;
                    return;
                }
            }
        }
    }
}
