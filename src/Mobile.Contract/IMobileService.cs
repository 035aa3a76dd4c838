/*
 * Declares the mobile back-end operations, each taking the caller's Context first: reading mobile
 * settings and the console layout, managing the user's common functions for phone and pad, saving
 * sign-in data and custom F8 lists, and finding contacts by organization, department or search
 * text.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Mobile.App.Core.MainConsole;
using Kingdee.BOS.Mobile.Business;
using Kingdee.BOS.Mobile.BusinessEntity.DataEntity;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.Contract
{
    /// <summary>
    /// 移动服务
    /// </summary>
    public interface IMobileService
    {
        MobileConfig GetMobileConfig(Context ctx);
        List<UserCommonFunction> GetUserCommonFunction(Context ctx);
        List<UserCommonFunction> GetUserCommonFunctionForPad(Context ctx);
        String GetMobileUserCoreConsole(Context ctx);
        List<ObjectPermissionAction> GetAllowObjectPermissionActions(Context ctx, bool isPad);
        void SaveUserCommonFunctions(Context ctx, UserCommonFunction[] functions);
        void DeleteUserCommonFunction(Context ctx, string functionId);
        IOperationResult SaveSignInInfo(Context context, SignInInfo signInInfo);
        DynamicObjectCollection GetCustF8List(Context context, OQLFilter filter);
        /// <summary>
        /// Saving and deleting go through one call: the entities to store plus the ids to remove,
        /// with the outcome reported as a single operation result.
        /// </summary>
        IOperationResult SaveCustF8List(Context context, DynamicObject[] dataEntities, string[] deletedIds);
        DynamicObjectCollection GetSelectContactRelatedInfo(Context context, IList<string> userIds);
        DynamicObjectCollection GetSelectContactRelatedInfoByOrdDept(Context context, IList<string> userIds, int orgId, int deptId);
        DynamicObjectCollection GetOrganizationsThatExistDepartments(Context context);
        DynamicObjectCollection GetDepartmentsByOrgId(Context context, int orgId, int parentId = 0);
        /// <summary>
        /// Optional defaults on an interface are compiled into each caller, so changing them here
        /// reaches callers only when they rebuild; a call that omits them gets page 0, 10 rows,
        /// LCID 2052 and the caller left out.
        /// </summary>
        DynamicObject[] SearchContacts(Context context, string searchKey, int pageIndex = 0, int limit = 10, int defaultLcid = 2052, bool includeSelf = false);
        /// <summary>
        /// Unlike SearchContacts, every argument must be supplied here, and orgId and deptId are
        /// added.
        /// </summary>
        DynamicObject[] SearchContactsByDept(Context context, string searchKey, int pageIndex, int limit, int defaultLcid, bool includeSelf, int orgId, int deptId);
        string GetDepartmentLevelCode(Context context, int deptId);
        DynamicObject[] GetContactsByOrgDept(Context context, int orgId, int deptId);
        DynamicObject[] GetContactsByOrgDept(Context context, int orgId, int deptId, bool includeSelf);
        string GetUserName(Context context, long userId);
    }
}
