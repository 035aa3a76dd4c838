/*
 * Decides which mobile console functions the current user may use. It reads the enabled console
 * entries for either pad or non-pad function groups from the database, asks the permission service
 * which of them the user is allowed, and filters a list of common functions against the result.
 * The user's display-mode parameter decides whether that permission check is scoped to the current
 * organization or to all organizations.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Mobile.App.Core.MainConsole
{
    /// <summary>
    /// 菜单获取代理
    /// </summary>
    public class SystemMenuProxy
    {
        protected Kingdee.BOS.Context Context { get; set; }
        /// <summary>
        /// Chooses which function groups the SQL query reads: only groups flagged as pad, or all
        /// others.
        /// </summary>
        protected bool IsPad { get; set; }

        public SystemMenuProxy(Kingdee.BOS.Context ctx, bool ispad = false)
        {
            Context = ctx;
            IsPad = ispad;
        }

        #region 权限
        /// <summary>
        /// 是否按组织过滤
        /// </summary>
        /// <returns></returns>
        private bool GetIsOrgFilter()
        {
            var ret = false;
            var svc = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IUserParameterService>();
            // The user parameter is read under the key "CurDisplayModel"; a blank value keeps the
            // default of no organization filter.
            var paramValue = svc.Load(Context, " ", Context.UserId, "CurDisplayModel");
            if (!string.IsNullOrWhiteSpace(paramValue))
            {
                Kingdee.BOS.JSON.JSONObject curDisPlayMode = Kingdee.BOS.JSON.KDObjectConverter.DeserializeObject<Kingdee.BOS.JSON.JSONObject>(paramValue);
                //OrgDisplayModel 按组织显示，AllDisplayModel 按人显示，
                if (StringUtils.EqualsIgnoreCase((string)curDisPlayMode["key"], "OrgDisplayModel"))
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// 普通用户功能列表
        /// </summary>
        /// <param name="lstObjectAction"></param>
        /// <returns></returns>
        private List<ObjectPermissionAction> GetNormalUserFuncList(List<ObjectPermissionAction> lstObjectAction)
        {
            // The display mode is read again on every call, so a change to the user parameter
            // takes effect on the next request.
            bool isOrgDisplayMode = GetIsOrgFilter();

            List<ObjectPermissionAction> lstFunc = new List<ObjectPermissionAction>();

            var permService = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IPermissionService>();

            if (isOrgDisplayMode)
            {
                //按组织获取
                lstFunc.AddRange(permService.GetAllowFuncList(Context, lstObjectAction, Context.CurrentOrganizationInfo.ID));
            }
            else
            {
                //全部组织
                lstFunc.AddRange(permService.GetAllowFuncList(Context, lstObjectAction, -99L));
            }
            return lstFunc;
        }

        /// <summary>
        /// Runs the database query first, then passes its rows through the permission check.
        /// </summary>
        public List<ObjectPermissionAction> GetAllowObjectPermissionActions() {
            return GetNormalUserFuncList(GetBizObjectPermissionActions());
        }

        /// <summary>
        /// 得到有权限的命令列表
        /// </summary>
        /// <param name="comFuncList"></param>
        /// <returns></returns>
        public List<UserCommonFunction> GetAllowUserCommonFunction(List<UserCommonFunction> comFuncList)
        {
            var allowOpList = GetAllowObjectPermissionActions();

            var hsFilter = new HashSet<string>();
            foreach (var row in allowOpList)
            {
                // Each key is the object id joined to the trimmed permission item name; for
                // example, Id "SAL_SaleOrder" and InvName " View " give "SAL_SaleOrderView".
                hsFilter.Add($"{row.Id}{row.InvName.Trim()}");
            }

            if (hsFilter.Count > 0) {
                // Adding "**" lets an entry with FormId "*" and PermissionItemId "*" pass, but
                // only when the user holds at least one permission.
                hsFilter.Add("**");
            }

            // Functions without a permission item are always kept, even when the user has no
            // allowed actions.
            return comFuncList
                .Where(w => string.IsNullOrWhiteSpace(w.PermissionItemId) ||
                    hsFilter.Contains($"{w.FormId}{w.PermissionItemId}")
                )
                .ToList();
        }

        /// <summary>
        /// 获取业务对象授权项
        /// </summary>
        /// <returns></returns>
        protected virtual List<ObjectPermissionAction> GetBizObjectPermissionActions()
        {
            // DISTINCT removes repeated object and item pairs. The LEFT JOIN keeps console entries
            // that have no permission-control row, and only entries with status '1' are read.
            string sql = $@"SELECT distinct A.FOBJECTID, A.FPERMISSIONITEMID, P.FPERMISSIONCONTROL
FROM T_BAS_MOBILECONSOLE A 
INNER JOIN T_BAS_MOBILEFUNCGROUP D ON D.FID=A.FFUNCGROUPID {(IsPad ? "AND D.FISPAD = '1'" : "AND D.FISPAD <> '1'")} 
LEFT JOIN t_SEC_ObjectTypePermission P ON P.FOBJECTTYPEID = A.FOBJECTID
WHERE A.FSTATUS = '1'";

            List<ObjectPermissionAction> actionList = new List<ObjectPermissionAction>();
            var dataService = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IDBService>();
            using (IDataReader reader = dataService.ExecuteReader(Context, sql))
            {
                while (reader.Read())
                {
                    string objId = reader["FOBJECTID"].ToString();
                    object ctlo = reader["FPERMISSIONCONTROL"];
                    // A missing control value from the outer join becomes 0.
                    int control = ctlo == DBNull.Value ? 0 : Convert.ToInt32(ctlo);
                    string subId = reader["FPERMISSIONITEMID"].ToString();
                    // The second constructor argument is always an empty string.
                    actionList.Add(new ObjectPermissionAction(objId, "", control, subId));
                }
                reader.Close();
            }
            return actionList;
        }
        #endregion
    }
}
