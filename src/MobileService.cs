/*
 * Serves a mobile client through one stateless service class. It reads the messaging setup from a
 * stored system parameter record into a MobileConfig, and it keeps each user's list of common
 * functions and picks their core console. It also saves sign-in records and F8 list rows, and
 * looks up contacts, organizations and departments. Most methods build parameterized SQL and run
 * it through DBUtils. The contact searches instead hand a QueryBuilderParemeter, carrying an extra
 * joined subquery, to the view service over the SEC_User form. SearchContacts calls
 * SearchContactsByDept, which calls GetDepartmentLevelCode when a department is given. The two
 * common-function readers share one private row mapper.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts.Messages;
using Kingdee.BOS.Mobile.Business;
using Kingdee.BOS.Mobile.Common;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.BusinessEntity;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Contracts;

using Kingdee.BOS.Mobile.BusinessEntity.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Mobile.App.Core.MainConsole;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Mobile.App.Core
{
    /// <summary>
    /// Declares no fields, so every method works only from the Context and arguments of its own
    /// call, and calls can come in any order.
    /// </summary>
    public class MobileService : Kingdee.BOS.Mobile.Contract.IMobileService
    {

        /// <summary>
        /// Builds the config from the "BOS_XunTongConfig" system parameter record, or from lookups
        /// in other services when a value is left blank. It stops early in three states: no record,
        /// no service host, or a record that belongs to another database. In each of those, every
        /// later setting keeps whatever value it had at that point.
        /// </summary>
        public MobileConfig GetMobileConfig(Context ctx)
        {
            // These three defaults hold unless the record overrides them; on the early returns
            // they are all the caller gets besides IsNew or IsBak.
            MobileConfig mobileConfig = new MobileConfig();
            mobileConfig.SendYzjMsg = true;
            mobileConfig.SendLightAppMsg = true;
            mobileConfig.ResendLightAppMsg = true;

            ISystemParameterService service = ServiceFactory.GetService<ISystemParameterService>(ctx);
            // With no record at all, the caller gets only the three defaults above, and neither
            // IsNew nor IsBak is set.
            DynamicObject dyReg = service.Load(ctx, 0, 0, "BOS_XunTongConfig", 0, true);
            if (dyReg == null)
            {
                return mobileConfig;
            }
            // GetValue yields the empty string both when the property is not defined and when its
            // value is null, so one emptiness check covers both cases.
            string serviceHost = this.GetValue(dyReg, "FCloudServiceHost");
            if (!serviceHost.IsEmpty())
            {
                serviceHost = serviceHost.Trim();
                // Normalizes the host so callers can append a path directly. For example, "
                // host/api " trims to "host/api" and becomes "host/api/", while "host/api/" is
                // kept as is. The length check stops a value that trims to nothing from turning
                // into a lone slash.
                if (serviceHost.Length > 0 && !serviceHost.EndsWith("/"))
                {
                    serviceHost += "/";
                }
                mobileConfig.ServiceHost = serviceHost;
            }
            else
            {
                // An empty host marks the setup as new. The method returns before the database
                // check and all message-channel settings, so those keep their defaults.
                mobileConfig.IsNew = true;
                return mobileConfig;
            }

            string dbId = this.GetValue(dyReg, "FDbId");
            // An empty FDbId is not treated as a mismatch. Only a stored id that differs from the
            // current database sets IsBak and ends the read.
            if (!dbId.IsEmpty() && dbId != ctx.DBId)
            {
                mobileConfig.IsBak = true;
                return mobileConfig;
            }

            // A stored "1" turns the channel on and any other non-empty text turns it off. Only an
            // empty value falls through to asking the service whether a default agent exists.
            string textWX = this.GetValue(dyReg, "FSelSendWXMsg");
            if (!textWX.IsEmpty())
            {
                mobileConfig.SendWXMsg = (textWX == "1");
            }
            else
            {
                Kingdee.BOS.Contracts.Messages.IQYWeiXinService serviceWX = ServiceFactory.GetService<Kingdee.BOS.Contracts.Messages.IQYWeiXinService>(ctx);
                mobileConfig.SendWXMsg = serviceWX.HasDefaultAgent(ctx);
            }

            // Follows the same rule as the flag above: the stored value wins when present,
            // otherwise the channel counts as on whenever the app lookup returns a record.
            string textDD = this.GetValue(dyReg, "FSelSendDDMsg");
            if (!textDD.IsEmpty())
            {
                mobileConfig.SendDDMsg = (textDD == "1");
            }
            else
            {
                Kingdee.BOS.Mobile.Contract.IDingDingService serviceDD = Kingdee.BOS.Mobile.Contract.ServiceFactory.GetService<Kingdee.BOS.Mobile.Contract.IDingDingService>(ctx);
                DynamicObject ddApp = serviceDD.GetDingDingAppInfo(ctx, 100);
                mobileConfig.SendDDMsg = (ddApp != null);
            }

            // Uses the same three-way rule again. The lookup passes the same 100 argument as the
            // app lookup above, and a null result means off.
            string sendOO = this.GetValue(dyReg, "FSelSendOOMsg");
            if (!sendOO.IsEmpty())
            {
                mobileConfig.SendOOMsg = (sendOO == "1");
            }
            else
            {
                Kingdee.BOS.Mobile.Contract.IOtherOpenService serviceOo = Kingdee.BOS.Mobile.Contract.ServiceFactory.GetService<Kingdee.BOS.Mobile.Contract.IOtherOpenService>(ctx);
                DynamicObject ooApp = serviceOo.GetAppInfo(ctx, 100);
                mobileConfig.SendOOMsg = (ooApp != null);
            }

            // There is no service fallback here. When the value is empty, the flag stays true from
            // the defaults.
            string sendLa = this.GetValue(dyReg, "FSelSendLightAppMsg");
            if (!sendLa.IsEmpty())
            {
                mobileConfig.SendLightAppMsg = (sendLa == "1");
            }

            // The resend flag is read the same way: "1" means on, other non-empty text means off,
            // and empty keeps the true default.
            string resendLA = this.GetValue(dyReg, "FResendLightAppMsg");
            if (!resendLA.IsEmpty())
            {
                mobileConfig.ResendLightAppMsg = (resendLA == "1");
            }
            // Defaults to 7 and takes the stored value only when the property exists and converts
            // to a positive integer. Object2Int returns 0 for null or unconvertible data, so those
            // cases keep 7. For example, a stored 15 gives 15, while 0 or -3 gives 7.
            mobileConfig.ResendLightAppMsgTimeLimit = 7;
            if (dyReg.DynamicObjectType.Properties.Contains("FLightAppMsgResendTimeLimit") && ObjectUtils.Object2Int(dyReg["FLightAppMsgResendTimeLimit"], 0) > 0)
            {
                mobileConfig.ResendLightAppMsgTimeLimit = ObjectUtils.Object2Int(dyReg["FLightAppMsgResendTimeLimit"], 0);
            }

            // Defaults to 30. A positive stored value is kept only if it is below 300; anything
            // from 300 up resets to 30. For example, 90 gives 90, while 365 gives 30.
            mobileConfig.LightAppMsgLogRetentionDays = 30;
            if (dyReg.DynamicObjectType.Properties.Contains("FLightAppMsgLogRetentionDays") && ObjectUtils.Object2Int(dyReg["FLightAppMsgLogRetentionDays"], 0) > 0)
            {
                mobileConfig.LightAppMsgLogRetentionDays = ObjectUtils.Object2Int(dyReg["FLightAppMsgLogRetentionDays"], 0);
                mobileConfig.LightAppMsgLogRetentionDays = (mobileConfig.LightAppMsgLogRetentionDays < 300) ? mobileConfig.LightAppMsgLogRetentionDays : 30;
            }

            return mobileConfig;
        }

        /// <summary>
        /// Reads a named property as text. It checks that the record's type defines the property
        /// before indexing it, so a record whose type lacks a field simply yields the empty string.
        /// </summary>
        private string GetValue(DynamicObject dyReg, string name)
        {
            string result = string.Empty;
            if (dyReg.DynamicObjectType.Properties.Contains(name) && dyReg[name] != null)
            {
                result = dyReg[name].ToString();
            }
            return result;
        }
        #region CommonFunction

        /// <summary>
        /// 获取当前用户的所有常用功能
        /// </summary>
        public List<UserCommonFunction> GetUserCommonFunction(Context ctx)
        {
            // Lists enabled console entries (FSTATUS '1') with names in the user's locale. Only
            // entries whose group has FISPAD other than '1' are included. The LEFT JOIN fills
            // C.FID only where the user has already saved that function. The mapped list is then
            // narrowed by SystemMenuProxy built for non-pad use.
            string userCommonFunction = "SELECT A.FID AS FFUNCTIONID,L.FNAME AS FFUNCTIONNAME,A.FOBJECTID, A.FTYPE,A.FAPPICON, A.FPERMISSIONITEMID, A.FISSYSPRESET,C.FID \r\nFROM T_BAS_MOBILECONSOLE A \r\nINNER JOIN T_BAS_MOBILECONSOLE_L L ON A.FID = L.FID AND L.FLOCALEID = @FLOCALEID\r\nLEFT JOIN T_BAS_MOBILEUSERFUNCTION C ON C.FFUNCTIONID = A.FID AND C.FUSERID = @FUSERID \r\nINNER JOIN T_BAS_MOBILEFUNCGROUP D ON D.FID=A.FFUNCGROUPID AND D.FISPAD <> '1' \r\nWHERE A.FSTATUS = '1'";
            SystemMenuProxy systemMenuProxy = new SystemMenuProxy(ctx, false);
            return systemMenuProxy.GetAllowUserCommonFunction(this.GetUserCommonFunction(ctx, userCommonFunction));
        }

        public List<UserCommonFunction> GetUserCommonFunctionForPad(Context ctx)
        {
            // Uses the same query as the phone version, except the group join requires FISPAD =
            // '1' and the proxy is built with the pad flag set to true. Both readers share the
            // private mapper, which needs the @FUSERID and @FLOCALEID names these queries use.
            string userCommonFunction = "SELECT A.FID AS FFUNCTIONID,L.FNAME AS FFUNCTIONNAME,A.FOBJECTID, A.FTYPE,A.FAPPICON, A.FPERMISSIONITEMID, A.FISSYSPRESET, C.FID \r\nFROM T_BAS_MOBILECONSOLE A \r\nINNER JOIN T_BAS_MOBILECONSOLE_L L ON A.FID = L.FID AND L.FLOCALEID = @FLOCALEID\r\nLEFT JOIN T_BAS_MOBILEUSERFUNCTION C ON C.FFUNCTIONID = A.FID AND C.FUSERID = @FUSERID \r\nINNER JOIN T_BAS_MOBILEFUNCGROUP D ON D.FID=A.FFUNCGROUPID AND D.FISPAD = '1' \r\nWHERE A.FSTATUS = '1'";
            SystemMenuProxy systemMenuProxy = new SystemMenuProxy(ctx, true);
            return systemMenuProxy.GetAllowUserCommonFunction(this.GetUserCommonFunction(ctx, userCommonFunction));


        }

        /// <summary>
        /// 获取当前用户的核心控制台
        /// - 如果没有映射，则返回空
        /// - 如果Pad设备登录，返回Pad核心控制台，如果没有，则返回空
        /// - 如果移动设备登录，返回移动核心控制台，如果没有，则返回空
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public String GetMobileUserCoreConsole(Context ctx)
        {
            // In this method, '1' selects pad console rows and '0' selects mobile rows in
            // FRELEASETYPE.
            char releaseTypeValue = '0';

            // 先找直接配置给用户的单据配置
            string configOfUserSql = "SELECT FOBJECTTYPEID FROM T_BAS_MOBUSERCONSOLE WHERE FUSERID=@FUSERID AND FCHECKALLUSER=@FCHECKALLUSER AND FRELEASETYPE=@FRELEASETYPE";
            // Starts with the user-level parameters: the current user id and FCHECKALLUSER '0'.
            // The release-type parameter is added later, once the device is known.
            List<SqlParam> sqlParams = new List<SqlParam>();
            // 用户id
            sqlParams.Add(new SqlParam("@FUSERID", KDDbType.Int32, ctx.UserId));
            // 用户级别的配置
            sqlParams.Add(new SqlParam("@FCHECKALLUSER", KDDbType.AnsiString, '0'));
            string configObjectTypeID = "";
            // 如果是Pad设备上订阅登录，并且有配置:设备类型为Pad
            if (!ctx.ClientInfo.ClientParameters.IsNullOrEmptyOrWhiteSpace()
                && (ctx.ClientInfo.ClientParameters.Contains("SFCAndroidPAD") || ctx.ClientInfo.ClientParameters.Contains("SFCAndroidPDA")))
            {
                if (ctx.ClientInfo.ClientParameters.Contains("SFCAndroidPAD"))
                {
                    releaseTypeValue = '1';
                }
                else
                {
                    releaseTypeValue = '0';
                }

                sqlParams.Add(new SqlParam("@FRELEASETYPE", KDDbType.AnsiString, releaseTypeValue));
                // A non-blank object type id from the user's own device-level config ends the
                // search at once.
                configObjectTypeID = DBUtils.ExecuteScalar(ctx, string.Format(configOfUserSql, ctx.UserId), string.Empty, sqlParams.ToArray());
                if (!configObjectTypeID.IsNullOrEmptyOrWhiteSpace())
                {
                    return configObjectTypeID;
                }
            }

            // 后面所有的查询都视为是移动端的查询
            releaseTypeValue = '0';
            // Every later query derives the release type only from EntryRole, compared
            // case-insensitively with "Pad". For a PDA client the value is '0' again, so this
            // query can repeat the one above.
            if (StringUtils.EqualsIgnoreCase(ctx.EntryRole, "Pad"))
            {
                releaseTypeValue = '1';
            }
            // 移动端查询
            SqlParam oldSqlParam = sqlParams.Where(o => o.Name == "@FRELEASETYPE").FirstOrDefault();
            if (!oldSqlParam.IsNullOrEmptyOrWhiteSpace())
            {
                sqlParams.Remove(oldSqlParam);
            }
            sqlParams.Add(new SqlParam("@FRELEASETYPE", KDDbType.AnsiString, releaseTypeValue));
            configObjectTypeID = DBUtils.ExecuteScalar(ctx, string.Format(configOfUserSql, ctx.UserId), string.Empty, sqlParams.ToArray());
            // When the user has no row of their own, it looks for the config shared by all users.
            // Clearing the list drops @FUSERID, which the shared query does not use. Whatever this
            // last query returns is the method's result, including when no row exists at either
            // level.
            if (configObjectTypeID.IsNullOrEmptyOrWhiteSpace())
            {
                // 直接配置给用户的核心控制台没有找到,找一下针对所有用户配置的的
                // 再次查询,对所有用户的配置
                sqlParams.Clear();
                sqlParams.Add(new SqlParam("@FCHECKALLUSER", KDDbType.AnsiString, '1'));
                sqlParams.Add(new SqlParam("@FRELEASETYPE", KDDbType.AnsiString, releaseTypeValue));

                configOfUserSql = "SELECT FOBJECTTYPEID FROM T_BAS_MOBUSERCONSOLE WHERE FCHECKALLUSER=@FCHECKALLUSER AND FRELEASETYPE=@FRELEASETYPE";
                configObjectTypeID = DBUtils.ExecuteScalar(ctx, configOfUserSql, string.Empty, sqlParams.ToArray());
            }

            return configObjectTypeID;

        }

        /// <summary>
        /// Runs the given SQL with the current user id and the user's locale LCID, and maps each
        /// row to a UserCommonFunction. A row counts as already saved by the user only when the
        /// joined user-function FID is greater than zero. Only then are Id, UserId and IsAdd = true
        /// set; other rows keep IsAdd false and the default Id.
        /// </summary>
        private List<UserCommonFunction> GetUserCommonFunction(Context ctx, string sql)
        {
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@FUSERID", System.Data.DbType.Int32, ctx.UserId));
            paramList.Add(new SqlParam("@FLOCALEID", System.Data.DbType.Int32, ctx.UserLocale.LCID));
            DynamicObjectCollection dycols = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, paramList.ToArray());

            List<UserCommonFunction> list = new List<UserCommonFunction>();
            UserCommonFunction common;
            foreach (DynamicObject item in dycols)
            {
                common = new UserCommonFunction();
                common.FunctionId = Convert.ToString(item["FFUNCTIONID"]);
                common.FunctionName = Convert.ToString(item["FFUNCTIONNAME"]);
                common.FormId = Convert.ToString(item["FOBJECTID"]);
                common.AppIcon = Convert.ToString(item["FAPPICON"]);
                common.ShowType = Convert.ToString(item["FTYPE"]);
                // Uses "as string", so a non-string value such as DBNull becomes null here,
                // whereas Convert.ToString on the other columns gives the empty string.
                common.PermissionItemId = item["FPERMISSIONITEMID"] as string;
                // Only the exact text "1" marks an entry as a system preset.
                common.IsSysPreSet = Convert.ToString(item["FISSYSPRESET"]) == "1";
                common.IsAdd = false;
                // Rows without a saved user entry come from the LEFT JOIN, so this check separates
                // functions the user has chosen from those merely available.
                if (item["FID"] != null && Convert.ToInt32(item["FID"]) > 0)
                {
                    common.Id = Convert.ToInt32(item["FID"]);
                    common.UserId = Convert.ToInt32(ctx.UserId);
                    common.IsAdd = true;
                }
                list.Add(common);
            }
            return list;
        }

        /// <summary>
        /// Wraps SystemMenuProxy, passing isPad through so the permission actions match the device
        /// kind the caller asks for.
        /// </summary>
        public List<ObjectPermissionAction> GetAllowObjectPermissionActions(Context ctx, bool isPad)
        {
            SystemMenuProxy systemMenuProxy = new SystemMenuProxy(ctx, isPad);
            return systemMenuProxy.GetAllowObjectPermissionActions();
        }

        /// <summary>
        /// Applies the client's edits as a diff against what is stored. An entry with Id 0 and
        /// IsAdd true is inserted for the current user. An entry with Id &gt; 0 and IsAdd false is
        /// deleted by its Id. All other entries are left untouched. For example, {0,true},
        /// {12,false} and {15,true} give one insert and a delete of "12", while 15 stays.
        /// </summary>
        public void SaveUserCommonFunctions(Context ctx, UserCommonFunction[] functions)
        {
            IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
            // The MOB_UserCommonFunction metadata supplies the dynamic object type used both to
            // build the new rows and to tell the delete service which form the ids belong to.
            var metaEntity = (FormMetadata)metaDataService.Load(ctx, "MOB_UserCommonFunction", true);
            var type = metaEntity.BusinessInfo.GetDynamicObjectType();
            List<DynamicObject> dys = new List<DynamicObject>();
            foreach (var fun in functions.Where(t => t.Id == 0 && t.IsAdd))
            {
                var dy = new DynamicObject(type);
                dy["FFunctionId"] = fun.FunctionId;
                dy["FUserId_Id"] = ctx.UserId;
                dys.Add(dy);
            }
            var deletedIds = functions.Where(t => t.Id > 0 && !t.IsAdd).Select(t => t.Id.ToString()).ToArray();
            // Deletes and saves inside one Required scope, which joins any transaction the caller
            // already has. Complete runs only after both steps return, so an exception in either
            // leaves the scope uncompleted and nothing is committed.
            using (var t = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                if (deletedIds.Length > 0)
                {
                    var delService = ServiceHelper.GetService<IDeleteService>();
                    delService.Delete(ctx, deletedIds, type);
                }
                if (dys.Count > 0)
                {
                    var saveService = ServiceHelper.GetService<ISaveService>();
                    saveService.Save(ctx, dys.ToArray());
                }
                t.Complete();
            }

        }

        /// <summary>
        /// Removes one function from the calling user's list with direct SQL on the user-function
        /// table. The user id condition leaves other users' selections of the same function in
        /// place. No transaction scope is opened here.
        /// </summary>
        public void DeleteUserCommonFunction(Context ctx, string functionId)
        {
            string sql = "DELETE T_BAS_MOBILEUSERFUNCTION WHERE FFUNCTIONID = @FFUNCTIONID AND FUSERID = @FUSERID";
            var delService = ServiceHelper.GetService<IDeleteService>();
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@FFUNCTIONID", DbType.String, functionId));
            paramList.Add(new SqlParam("@FUSERID", DbType.Int32, ctx.UserId));
            DBUtils.Execute(ctx, sql, paramList);
        }

        #endregion
        #region SignIn
        /// <summary>
        /// 保存签入信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="signInInfo"></param>
        /// <returns></returns>
        public IOperationResult SaveSignInInfo(Context context, SignInInfo signInInfo)
        {
            // The MOB_SignInInfo metadata provides both the object type for the new record and the
            // BusinessInfo that the save call needs.
            IMetaDataService metaService = ServiceHelper.GetService<IMetaDataService>();
            BusinessInfo businessInfo = ((FormMetadata)metaService.Load(context, "MOB_SignInInfo", true)).BusinessInfo;
            DynamicObject signInInfoData = new DynamicObject(businessInfo.GetDynamicObjectType());
            // The user comes from signInInfo.UserId, not from the context, so the record is stored
            // under whatever user the caller supplies.
            signInInfoData["User_Id"] = signInInfo.UserId;
            signInInfoData["Latitude"] = signInInfo.Latitude;
            signInInfoData["Longitude"] = signInInfo.Longitude;
            signInInfoData["Address"] = signInInfo.Address;
            signInInfoData["SignInTime"] = signInInfo.SignInTime;
            ISaveService service = ServiceHelper.GetService<ISaveService>();
            // Saves the single record and returns the save service's operation result unchanged.
            IOperationResult result = service.Save(context, businessInfo, new[] { signInInfoData }, null, "");
            return result;
        }
        #endregion

        #region CustF8
        /// <summary>
        /// 获取客户列表单据
        /// </summary>
        /// <param name="context"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetCustF8List(Context context, OQLFilter filter)
        {
            // Only the first OQLFilterHeadEntityItem in the filter is used; its FilterString
            // becomes the text after WHERE. A null filter, or one without such an item, leaves out
            // the WHERE clause and returns every row.
            string strWhere = string.Empty;
            if (filter != null)
            {
                var headEntityFilter = filter.FirstOrDefault(o => o is OQLFilterHeadEntityItem) as OQLFilterHeadEntityItem;
                if (headEntityFilter != null)
                {
                    strWhere = headEntityFilter.FilterString;
                }
            }
            string strSQL = "SELECT FID, FOBJECTTYPEID, FMOBILEOBJECTTYPEID, FMODIFIERID, FMODIFYDATE,FISDEFAULT,FCLASSNAME,FISSYS FROM T_MOB_CUSTF8LIST";
            if (!ObjectUtils.IsNullOrEmpty(strWhere))
            {
                strSQL = strSQL + " Where " + strWhere;
            }
            // Groups rows by object type. Within each type, default rows come first, then FISSYS
            // ascending, then the most recently modified. Rows inserted by SaveCustF8List get
            // FISSYS '0', so they sort ahead of rows with a higher flag that have the same default
            // setting.
            strSQL = strSQL + " ORDER BY FOBJECTTYPEID asc,FISDEFAULT desc,FISSYS asc,FMODIFYDATE desc";

            return DBUtils.ExecuteDynamicObject(context, strSQL, null, null, CommandType.Text, new SqlParam[0]);
        }

        /// <summary>
        /// 保存客户列表单据，包括新增和修改的情况
        /// </summary>
        /// <param name="context"></param>
        /// <param name="dataEntities"></param>
        /// <returns></returns>
        public IOperationResult SaveCustF8List(Context context, DynamicObject[] dataEntities, string[] deletedIds)
        {
            // Applies the changes in a fixed order inside one transaction: deletes by id, then
            // inserts rows whose Status is "1", then updates rows whose Status is "2". Rows with
            // any other Status are ignored.
            OperationResult result = new OperationResult();

            using (var scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                string sql = string.Empty;
                if (!deletedIds.IsEmpty())
                {
                    // GetSqlWithCardinality turns the @FID varchar table parameter into SQL for
                    // the IN list, so any number of ids travel as one parameter.
                    sql = string.Format("Delete From T_MOB_CUSTF8LIST Where FID in ({0})", StringUtils.GetSqlWithCardinality(deletedIds.Length, "@FID", 2, false));
                    DBUtils.Execute(context, sql, new List<SqlParam> { new SqlParam("@FID", KDDbType.udt_varchartable, deletedIds) });
                }
                List<SqlParam> paramList = new List<SqlParam>();
                //先新增
                DynamicObject[] dynArray = dataEntities.Where(dyn => dyn["Status"].ToString().Equals("1")).ToArray();
                if (!dynArray.IsEmpty())
                {
                    // New rows always get FISSYS '0', which sets their place in the GetCustF8List
                    // ordering.
                    sql = "INSERT INTO T_MOB_CUSTF8LIST (FID, FOBJECTTYPEID, FMOBILEOBJECTTYPEID, FMODIFIERID, FMODIFYDATE,FCLASSNAME,FISDEFAULT,FISSYS) VALUES (@FID, @FOBJECTTYPEID, @FMOBILEOBJECTTYPEID, @FMODIFIERID, @FMODIFYDATE,@FCLASSNAME,@FISDEFAULT,'0');";
                    foreach (DynamicObject dynamicObject in dynArray)
                    {
                        // The list is reused across rows and cleared first, so each execution
                        // receives only the current row's seven values.
                        paramList.Clear();
                        //插入语句的参数列表
                        paramList.Add(new SqlParam("FID", KDDbType.String, dynamicObject["ID"]));
                        paramList.Add(new SqlParam("FOBJECTTYPEID", KDDbType.String, dynamicObject["ObjectTypeId_Id"]));
                        paramList.Add(new SqlParam("FMOBILEOBJECTTYPEID", KDDbType.String, dynamicObject["MobileObjectTypeId_Id"]));
                        paramList.Add(new SqlParam("FMODIFIERID", KDDbType.Int32, dynamicObject["ModifierId_Id"]));
                        paramList.Add(new SqlParam("FMODIFYDATE", KDDbType.DateTime, dynamicObject["ModifyDate"]));
                        paramList.Add(new SqlParam("FCLASSNAME", KDDbType.String, dynamicObject["ClassName"]));
                        paramList.Add(new SqlParam("FISDEFAULT", KDDbType.Int32, dynamicObject["IsDefault"]));
                        DBUtils.Execute(context, sql, paramList);
                    }
                }
                dynArray = dataEntities.Where(dyn => dyn["Status"].ToString().Equals("2")).ToArray();
                if (!dynArray.IsEmpty())
                {
                    // FISSYS is not in the SET list, so an update keeps the row's existing flag.
                    sql = "UPDATE T_MOB_CUSTF8LIST SET FOBJECTTYPEID = @FOBJECTTYPEID, FMOBILEOBJECTTYPEID = @FMOBILEOBJECTTYPEID, FMODIFIERID = @FMODIFIERID, FMODIFYDATE = @FMODIFYDATE,FCLASSNAME=@FCLASSNAME,FISDEFAULT=@FISDEFAULT WHERE FID = @FID;";
                    foreach (DynamicObject dynamicObject in dynArray)
                    {
                        paramList.Clear();
                        //更新语句的参数列表
                        paramList.Add(new SqlParam("FID", KDDbType.String, dynamicObject["ID"]));
                        paramList.Add(new SqlParam("FOBJECTTYPEID", KDDbType.String, dynamicObject["ObjectTypeId_Id"]));
                        paramList.Add(new SqlParam("FMOBILEOBJECTTYPEID", KDDbType.String, dynamicObject["MobileObjectTypeId_Id"]));
                        paramList.Add(new SqlParam("FMODIFIERID", KDDbType.Int32, dynamicObject["ModifierId_Id"]));
                        paramList.Add(new SqlParam("FMODIFYDATE", KDDbType.DateTime, dynamicObject["ModifyDate"]));
                        paramList.Add(new SqlParam("FCLASSNAME", KDDbType.String, dynamicObject["ClassName"]));
                        paramList.Add(new SqlParam("FISDEFAULT", KDDbType.Int32, dynamicObject["IsDefault"]));

                        DBUtils.Execute(context, sql, paramList);
                    }
                }
                // Success is recorded only after Complete. If any statement throws, the exception
                // leaves the method and no result is returned.
                scope.Complete();
                result.IsSuccess = true;
            }
            return result;
        }
        #endregion

        #region SelectContact

        /// <summary>
        /// Returns one row per distinct user, with the employee name and the department and post of
        /// their first post, in the caller's locale. A null or empty id list, or a null context,
        /// gives null instead of a query. Duplicate ids are removed before they become the table
        /// parameter.
        /// </summary>
        public DynamicObjectCollection GetSelectContactRelatedInfo(Context context, IList<string> userIds)
        {
            if (userIds == null
                || userIds.Count < 1
                || context == null)
            {
                return null;
            }
            List<SqlParam> sqlParams = new List<SqlParam>();
            string[] users = userIds.Distinct().ToArray();
            //已处理主任职?
            string filterTable = StringUtils.GetSqlWithCardinality(users.Length, "@FUSERID", 1, true);
            SqlParam userParam = new SqlParam("@FUSERID", KDDbType.udt_inttable, users);
            sqlParams.Add(userParam); //选中的联系人

            // ROW_NUMBER ranks each user's joined rows by FISFIRSTPOST descending, and the outer
            // WHERE keeps rank 1. A user with several matching staff rows therefore still returns
            // once. Department and post names come from LEFT JOINs and are null when no active row
            // matches.
            string sqlOfGetSelectedUsers = @" SELECT FUSERID, FEMPNAME, FDEPTNAME, FPOSTNAME, FTMPROWID FROM(
                    SELECT TSU.FUSERID, THEL.FNAME AS FEMPNAME, TBDL.FNAME AS FDEPTNAME, TOPL.FNAME AS FPOSTNAME
                    , ROW_NUMBER() OVER(PARTITION BY TSU.FUSERID ORDER BY TSU.FUSERID,TBST.FISFIRSTPOST DESC) AS FTMPROWID
                    FROM T_SEC_USER TSU  INNER JOIN " + filterTable + @" TEMP ON TSU.FUSERID = TEMP.FID 
                    LEFT JOIN T_HR_EMPINFO THE ON TSU.FLINKOBJECT = THE.FPERSONID
                    LEFT JOIN T_HR_EMPINFO_L THEL ON THE.FID = THEL.FID
                    LEFT JOIN T_BD_STAFF TBS ON THE.FID = TBS.FEMPINFOID AND TBS.FFORBIDSTATUS = 'A' AND TBS.FDOCUMENTSTATUS = 'C'
                    LEFT JOIN T_BD_STAFFPOSTINFO TBST ON TBS.FSTAFFID = TBST.FSTAFFID AND TBST.FISFIRSTPOST='1'
                    LEFT JOIN T_BD_DEPARTMENT TBD ON TBS.FDEPTID = TBD.FDEPTID AND TBD.FFORBIDSTATUS = 'A' AND TBD.FDOCUMENTSTATUS = 'C'
                    LEFT JOIN T_BD_DEPARTMENT_L TBDL ON TBS.FDEPTID = TBDL.FDEPTID AND TBDL.FLOCALEID = @FTBDLLOCALEID
                    LEFT JOIN T_ORG_POST TTOP ON TBS.FPOSTID = TTOP.FPOSTID AND TTOP.FFORBIDSTATUS = 'A' AND TTOP.FDOCUMENTSTATUS = 'C'
                    LEFT JOIN T_ORG_POST_L TOPL ON TBS.FPOSTID = TOPL.FPOSTID AND TOPL.FLOCALEID = @FTOPLLOCALEID
                    WHERE {0} ) EMP 
                    WHERE EMP.FTMPROWID = 1 ";

            // The employee status tests and the locale test on THEL sit in the WHERE clause. A
            // user without an active employee record, or without a name in the chosen locale, is
            // therefore dropped, even though those tables are LEFT JOINed.
            string filterCondition = @" TSU.FFORBIDSTATUS='A' AND THE.FFORBIDSTATUS = 'A' AND THE.FDOCUMENTSTATUS = 'C' ";
            filterCondition = StringUtils.JoinFilterString(filterCondition, " THEL.FLOCALEID = @FTHELLOCALEID ", "AND");

            // A context without a user locale falls back to 2052. The same LCID feeds all three
            // name lookups.
            int lcid = context.UserLocale == null ? 2052 : context.UserLocale.LCID;
            SqlParam bdParam = new SqlParam("@FTBDLLOCALEID", KDDbType.Int32, lcid);
            sqlParams.Add(bdParam);
            SqlParam toplParam = new SqlParam("@FTOPLLOCALEID", KDDbType.Int32, lcid);
            sqlParams.Add(toplParam);
            SqlParam thelParam = new SqlParam("@FTHELLOCALEID", KDDbType.Int32, lcid);
            sqlParams.Add(thelParam);
            string sqlofSelectUsers = string.Format(sqlOfGetSelectedUsers, filterCondition);
            DynamicObjectCollection selectUsers = DBUtils.ExecuteDynamicObject(context, sqlofSelectUsers, null, null, CommandType.Text, sqlParams.ToArray());
            return selectUsers;
        }

        /// <summary>
        /// Returns users in one department, optionally only where the department's use-org equals
        /// orgId. There is no per-user ranking here, so each matching staff record of a user yields
        /// its own row. Empty input or a null context gives null, as in the unfiltered version.
        /// </summary>
        public DynamicObjectCollection GetSelectContactRelatedInfoByOrdDept(Context context, IList<string> userIds, int orgId, int deptId)
        {
            if (userIds == null
                || userIds.Count < 1
                || context == null)
            {
                return null;
            }
            List<SqlParam> sqlParams = new List<SqlParam>();
            string[] users = userIds.Distinct().ToArray();
            //已处理主任职?
            string filterTable = StringUtils.GetSqlWithCardinality(users.Length, "@FUSERID", 1, true);
            SqlParam userParam = new SqlParam("@FUSERID", KDDbType.udt_inttable, users);
            sqlParams.Add(userParam); //选中的联系人

            string sqlOfGetSelectedUsers = @" SELECT TSU.FUSERID, THEL.FNAME AS FEMPNAME, TOPL.FPOSTID,TOPL.FNAME AS FPOSTNAME
                    , TBD.FDEPTID,TBDL.FNAME AS FDEPTNAME
                    FROM T_SEC_USER TSU  INNER JOIN " + filterTable + @" TEMP ON TSU.FUSERID = TEMP.FID 
                    LEFT JOIN T_HR_EMPINFO THE ON TSU.FLINKOBJECT = THE.FPERSONID
                    LEFT JOIN T_HR_EMPINFO_L THEL ON THE.FID = THEL.FID
                    LEFT JOIN T_BD_STAFF TBS ON THE.FID = TBS.FEMPINFOID
                    LEFT JOIN T_BD_DEPARTMENT TBD ON TBS.FDEPTID = TBD.FDEPTID
                    LEFT JOIN T_BD_DEPARTMENT_L TBDL ON TBS.FDEPTID = TBDL.FDEPTID
                    LEFT JOIN T_ORG_POST TTOP ON TBS.FPOSTID = TTOP.FPOSTID
                    LEFT JOIN T_ORG_POST_L TOPL ON TBS.FPOSTID = TOPL.FPOSTID
                    AND TTOP.FFORBIDSTATUS = 'A' 
                    AND TTOP.FDOCUMENTSTATUS = 'C' 
                    AND TOPL.FLOCALEID = @FTOPLLOCALEID 
                    WHERE {0} ";

            // Checking employee, staff and department status in WHERE means users whose records
            // don't reach an active department row are dropped, despite the LEFT JOINs.
            string filterCondition = @" THE.FFORBIDSTATUS = 'A' 
                    AND THE.FDOCUMENTSTATUS = 'C'
                    AND TBS.FFORBIDSTATUS = 'A' 
                    AND TBS.FDOCUMENTSTATUS = 'C'
                    AND TBD.FFORBIDSTATUS = 'A' 
                    AND TBD.FDOCUMENTSTATUS = 'C' ";

            // The department id is always required. A deptId of 0 therefore matches only
            // department rows whose FDEPTID is 0, not every department.
            filterCondition = StringUtils.JoinFilterString(filterCondition, @" TBD.FDEPTID = @FDEPTID 
                AND TBDL.FLOCALEID = @FTBDLLOCALEID 
                AND THEL.FLOCALEID = @FTHELLOCALEID  ", "AND");
            int lcid = context.UserLocale == null ? 2052 : context.UserLocale.LCID;
            SqlParam toplParam = new SqlParam("@FTOPLLOCALEID", KDDbType.Int32, lcid);
            sqlParams.Add(toplParam); //语言id


            SqlParam deptParam = new SqlParam("@FDEPTID", KDDbType.Int32, deptId); // 部门
            sqlParams.Add(deptParam);



            SqlParam bdParam = new SqlParam("@FTBDLLOCALEID", KDDbType.Int32, lcid);
            sqlParams.Add(bdParam); //语言id
            SqlParam thelParam = new SqlParam("@FTHELLOCALEID", KDDbType.Int32, lcid);
            sqlParams.Add(thelParam); //语言id
            // The use-org condition and its parameter are added only for a positive orgId. Zero or
            // a negative value means any organization.
            if (orgId > 0) //组织
            {
                SqlParam orgParam = new SqlParam("@FUSEORGID", KDDbType.Int32, orgId);
                sqlParams.Add(orgParam);

                filterCondition = StringUtils.JoinFilterString(filterCondition,
                   @" TBD.FUSEORGID = @FUSEORGID ", "AND");
            }
            string sqlofSelectUsers = string.Format(sqlOfGetSelectedUsers, filterCondition);
            DynamicObjectCollection selectUsers = DBUtils.ExecuteDynamicObject(context, sqlofSelectUsers, null, null, CommandType.Text, sqlParams.ToArray());
            return selectUsers;
        }

        /// <summary>
        /// Lists organizations with document status 'C' and forbid status 'A' that have at least
        /// one department with the same statuses using them. Names are in the user's locale, and
        /// rows are ordered by FNUMBER. A null context gives null.
        /// </summary>
        public DynamicObjectCollection GetOrganizationsThatExistDepartments(Context context)
        {
            if (context == null)
            {
                return null;
            }
            List<SqlParam> sqlParams = new List<SqlParam>();

            string sqlOfGetOrganizations = @" SELECT TOO.FORGID, TOOL.FNAME, TOO.FNUMBER 
                FROM T_ORG_ORGANIZATIONS TOO 
                LEFT JOIN T_ORG_ORGANIZATIONS_L TOOL ON TOO.FORGID = TOOL.FORGID 
                WHERE {0} 
                ORDER BY TOO.FNUMBER ";

            string filterCondition = @" TOO.FDOCUMENTSTATUS = 'C' AND TOO.FFORBIDSTATUS = 'A' 
                AND TOOL.FLOCALEID = @FLOCALEID 
                AND EXISTS ( SELECT FUSEORGID FROM T_BD_DEPARTMENT TBD 
                WHERE TBD.FDOCUMENTSTATUS = 'C' AND TBD.FFORBIDSTATUS = 'A' AND TOO.FORGID = TBD.FUSEORGID )  ";
            // The locale test sits in WHERE, so an organization without a name row in this LCID is
            // left out.
            int lcid = context.UserLocale == null ? 2052 : context.UserLocale.LCID;
            SqlParam orgParam = new SqlParam("@FLOCALEID", KDDbType.Int32, lcid);
            sqlParams.Add(orgParam); //语言id

            string sqlofSelectOrg = string.Format(sqlOfGetOrganizations, filterCondition);
            DynamicObjectCollection selectUsers = DBUtils.ExecuteDynamicObject(context, sqlofSelectOrg, null, null, CommandType.Text, sqlParams.ToArray());
            return selectUsers;
        }

        /// <summary>
        /// Returns the departments directly under parentId (0 unless given) with status 'C' and
        /// 'A', ordered by number. The INNER JOIN on localized names drops any department without a
        /// name in the chosen LCID.
        /// </summary>
        public DynamicObjectCollection GetDepartmentsByOrgId(Context context, int orgId, int parentId = 0)
        {
            if (context == null)
            {
                return null;
            }
            List<SqlParam> sqlParams = new List<SqlParam>();

            string sqlOfGetDepartment = @" SELECT TBD.FDEPTID,TBDL.FNAME,TBD.FNUMBER FROM T_BD_DEPARTMENT TBD
                INNER JOIN T_BD_DEPARTMENT_L TBDL ON TBD.FDEPTID = TBDL.FDEPTID
                WHERE {0} 
                ORDER BY TBD.FNUMBER ";

            string filterCondition = @" TBD.FDOCUMENTSTATUS = 'C' 
                AND TBD.FFORBIDSTATUS = 'A'
                AND TBDL.FLOCALEID = @FLOCALEID
                AND TBD.FPARENTID = @FPARENTID ";

            // A positive orgId also limits the result to departments used by that organization;
            // otherwise the organization does not matter.
            if (orgId > 0)
            {
                filterCondition += " AND TBD.FUSEORGID = @FUSEORGID ";
                SqlParam orgParam = new SqlParam("@FUSEORGID", KDDbType.Int32, orgId); // 组织
                sqlParams.Add(orgParam);
            }
            int lcid = context.UserLocale == null ? 2052 : context.UserLocale.LCID;
            SqlParam lcidParam = new SqlParam("@FLOCALEID", KDDbType.Int32, lcid);
            sqlParams.Add(lcidParam); //语言id

            SqlParam parentParam = new SqlParam("@FPARENTID", KDDbType.Int32, parentId); // 部门父节点ID
            sqlParams.Add(parentParam);

            string sqlofSelectDep = string.Format(sqlOfGetDepartment, filterCondition);
            DynamicObjectCollection selectDepartments = DBUtils.ExecuteDynamicObject(context, sqlofSelectDep, null, null, CommandType.Text, sqlParams.ToArray());
            return selectDepartments;
        }

        /// <summary>
        /// Passing 0 for both orgId and deptId switches off the organization and department filters
        /// in SearchContactsByDept.
        /// </summary>
        public DynamicObject[] SearchContacts(Context context, string searchKey, int pageIndex = 0, int limit = 10, int defaultLcid = 2052, bool includeSelf = false)
        {
            return SearchContactsByDept(context, searchKey, pageIndex, limit, defaultLcid, includeSelf, 0, 0);
        }

        /// <summary>
        /// Loads a page of SEC_User rows through the view service. Rows are narrowed by
        /// inner-joining a subquery, aliased EMP, that returns each qualifying user id once. Paging
        /// starts at pageIndex * limit: for example, pageIndex 2 with limit 10 starts at row 20 and
        /// returns up to 10 rows.
        /// </summary>
        public DynamicObject[] SearchContactsByDept(Context context, string searchKey, int pageIndex, int limit, int defaultLcid, bool includeSelf, int orgId, int deptId)
        {
            string formId = "SEC_User";
            //联系人是个视图,里面做了大量的数据整理工作，我们只能对联系人视图外面进行过滤了
            //因为都会处理，不知道输入的是账号，还是真实姓名
            IMetaDataService metaService = ServiceHelper.GetService<IMetaDataService>();
            IViewService viewService = ServiceHelper.GetService<IViewService>();
            // Returns null instead of throwing when the context or either service is unavailable,
            // and again when the form metadata cannot be loaded.
            if (context == null || metaService == null || viewService == null)
            {
                return null;
            }
            FormMetadata meta = metaService.Load(context, formId, true) as FormMetadata;
            if (meta == null)
            {
                return null;
            }
            List<SelectorItemInfo> selectFields = new List<SelectorItemInfo>() {
                    new SelectorItemInfo("FUserID"),
                    new SelectorItemInfo("FUserAccount"),
                    new SelectorItemInfo("FName"),
                };
            List<SqlParam> sqlParams = new List<SqlParam>();
            QueryBuilderParemeter parameter = new QueryBuilderParemeter
            {
                FormId = formId,
                SelectItems = selectFields,
                StartRow = pageIndex * limit,
                Limit = limit,
                BusinessInfo = meta.BusinessInfo
            };
            StringBuilder joinTableSb = new StringBuilder();
            // This is the start of the derived table. The join text, the WHERE filter and the
            // closing rank-1 filter are appended below in that order, and the SQL is only valid
            // once all of them are in place.
            joinTableSb.Append(
                " SELECT FUSERID, FTMPROWID FROM(\r\n" +
                "                    SELECT TSU.FUSERID AS FUSERID\r\n                    , ROW_NUMBER() OVER(PARTITION BY TSU.FUSERID ORDER BY TSU.FUSERID ASC, TBST.FISFIRSTPOST DESC) AS FTMPROWID\r\n" +
                "                    FROM T_SEC_USER TSU ");


            string joinTable = @" LEFT JOIN T_HR_EMPINFO THE ON TSU.FLINKOBJECT = THE.FPERSONID
                    LEFT JOIN T_HR_EMPINFO_L THEL ON THE.FID = THEL.FID
                    AND THE.FFORBIDSTATUS = 'A' 
                    AND THE.FDOCUMENTSTATUS = 'C'
                    LEFT JOIN T_BD_STAFF TBS ON THE.FID = TBS.FEMPINFOID
                    AND TBS.FFORBIDSTATUS = 'A' 
                    AND TBS.FDOCUMENTSTATUS = 'C'
                    LEFT JOIN T_BD_STAFFPOSTINFO TBST ON TBS.FSTAFFID = TBST.FSTAFFID
                    LEFT JOIN T_BD_DEPARTMENT TBD ON TBS.FDEPTID = TBD.FDEPTID
                    LEFT JOIN T_BD_DEPARTMENT_L TBDL ON TBS.FDEPTID = TBDL.FDEPTID
                    AND TBD.FFORBIDSTATUS = 'A' 
                    AND TBD.FDOCUMENTSTATUS = 'C'
                    LEFT JOIN T_ORG_POST TTOP ON TBS.FPOSTID = TTOP.FPOSTID
                    LEFT JOIN T_ORG_POST_L TOPL ON TBS.FPOSTID = TOPL.FPOSTID
                    AND TBD.FFORBIDSTATUS = 'A' 
                    AND TBD.FDOCUMENTSTATUS = 'C'
                    AND TTOP.FFORBIDSTATUS = 'A' 
                    AND TTOP.FDOCUMENTSTATUS = 'C' ";

            // Every search excludes user id 16394 and users whose forbid status is not 'A', and
            // keeps only FUSERTYPE '1'.
            string filter = " TSU.FUSERID <> 16394 AND TSU.FFORBIDSTATUS = 'A' AND TSU.FUSERTYPE = '1' ";
            if (!includeSelf)
            {
                // Unless includeSelf is set, the caller's own user id is excluded, passed as a
                // 64-bit parameter.
                filter = StringUtils.JoinFilterString(filter, " TSU.FUSERID <> @FTSUUSERID ", "AND");
                SqlParam userParam = new SqlParam("@FTSUUSERID", KDDbType.Int64, context.UserId); // 排除本人
                sqlParams.Add(userParam);
            }

            var jointype = QueryBuilderParemeter.JoinOption.InnerJoin;
            string levelcode = string.Empty;
            // A department id is turned into its level code. If no such department exists, the
            // code comes back empty and no department condition is added, so the search silently
            // widens.
            if (deptId > 0)
            {
                levelcode = this.GetDepartmentLevelCode(context, deptId);
            }
            if (orgId > 0 || !levelcode.IsNullOrEmptyOrWhiteSpace())
            {
                if (orgId > 0)
                {
                    filter = StringUtils.JoinFilterString(filter, " TBD.FUSEORGID = @FTBDUSEORGID ", "AND");
                    SqlParam orgParam = new SqlParam("@FTBDUSEORGID", KDDbType.Int32, orgId); // 组织
                    sqlParams.Add(orgParam);
                }

                if (!levelcode.IsNullOrEmptyOrWhiteSpace())
                {
                    // A prefix LIKE on the level code matches the chosen department and every
                    // department whose code starts with it. For example, a code "ABC" becomes the
                    // pattern "ABC%".
                    filter = StringUtils.JoinFilterString(filter, " TBD.FLEVELCODE LIKE @FTBDLEVELCODE ", "AND");
                    SqlParam LevelCodeParam = new SqlParam("@FTBDLEVELCODE", KDDbType.String, (levelcode + "%"));
                    sqlParams.Add(LevelCodeParam); //部门编码
                }
                // Whenever an organization or department filter is used, the matched department
                // must also have status 'A' and 'C'. Users without such a department row then drop
                // out.
                filter = StringUtils.JoinFilterString(filter, @" TBD.FFORBIDSTATUS = 'A' 
                    AND TBD.FDOCUMENTSTATUS = 'C' ", "AND");

            }

            // A search key containing the marker means an explicit id list. The marker is removed
            // wherever it appears, and the rest is split on commas: "@UserSelectRecord101,102"
            // gives "101" and "102". Empty segments, such as one from a trailing comma, stay in
            // the list.
            if (!string.IsNullOrWhiteSpace(searchKey) && searchKey.Contains("@UserSelectRecord"))// 传参时以@UserSelectRecord开头
            {
                List<string> selectedUserIds = searchKey.Replace("@UserSelectRecord", "").Split(',').ToList();
                string filterTable = StringUtils.GetSqlWithCardinality(selectedUserIds.Count, "@userIds", 2, false);

                string filterCondition = " TSU.FUserId in (" + filterTable + ")";
                SqlParam userParam = new SqlParam("@userIds", KDDbType.udt_varchartable, selectedUserIds.ToArray());
                sqlParams.Add(userParam);

                filter = StringUtils.JoinFilterString(filter, filterCondition, "AND");
            }
            else if (!string.IsNullOrWhiteSpace(searchKey))
            {
                // After trimming, the key becomes a contains pattern for account, name, employee,
                // department and post names, and a starts-with pattern for a plain phone number.
                // For encrypted phones it becomes a SHA-256 hash for an exact match. For example,
                // " Li " gives "%Li%" and "Li%".
                string keyWords = string.Format("%{0}%", searchKey.Trim());
                string keyWordsStart = string.Format("{0}%", searchKey.Trim());
                string keyWordsEncry = Kingdee.BOS.DataEntity.AesEncrypUtils.GetSha256Hash(searchKey.Trim());
                string filterCondition = @" TSU.FUSERACCOUNT LIKE @FTSUUSERACCOUNT 
                    OR TSU.FNAME LIKE @FTSUNAME ";
                SqlParam accountParam = new SqlParam("@FTSUUSERACCOUNT", KDDbType.String, keyWords);
                sqlParams.Add(accountParam);
                SqlParam nameParam = new SqlParam("@FTSUNAME", KDDbType.String, keyWords);
                sqlParams.Add(nameParam);

                // The user operation config decides which phone column is searched: the hashed
                // column with equality when UserPhoneEncry is set, otherwise the plain column with
                // a prefix LIKE.
                var userOptionConfig = ServiceHelper.GetService<IUserXunTongService>().GetUserOperationConfig(context);
                var UserPhoneEncrypt = userOptionConfig.UserPhoneEncry;
                if (UserPhoneEncrypt)
                {
                    //如果此时手机是加密存储的，那么使用原来的查询会导致手机号无法查询，需要将表单上对应手机号加密的属性，进行修改，
                    filterCondition = StringUtils.JoinFilterString(filterCondition, " TSU.FPHONE_SHA = @FTSUPHONE_SHA ", "OR");
                    var phoneParam = new SqlParam("@FTSUPHONE_SHA", KDDbType.String, keyWordsEncry);
                    sqlParams.Add(phoneParam);
                }
                else
                {
                    filterCondition = StringUtils.JoinFilterString(filterCondition, " TSU.FPHONE LIKE @FTSUPHONE ", "OR");
                    SqlParam phoneParam = new SqlParam("@FTSUPHONE", KDDbType.String, keyWordsStart);
                    sqlParams.Add(phoneParam);

                }

                // Unlike the other lookups, this one falls back to the caller's defaultLcid
                // instead of a fixed LCID.
                int lcid = context.UserLocale == null ? defaultLcid : context.UserLocale.LCID;
                // Each name test is paired with its own locale test, so a name only matches in the
                // chosen language.
                string orgCond = string.Format(@" (THEL.FNAME LIKE @FTHELFNAME AND THEL.FLOCALEID = @FTHELLOCALEID)
                    OR (TBDL.FNAME LIKE @FTBDLFNAME AND TBDL.FLOCALEID = @FTBDLLOCALEID)
                    OR (TOPL.FNAME LIKE @FTOPLFNAME AND TOPL.FLOCALEID = @FTOPLLOCALEID) ");
                SqlParam thelParam = new SqlParam("@FTHELFNAME", KDDbType.String, keyWords);
                sqlParams.Add(thelParam); //姓名
                SqlParam thelLcidParam = new SqlParam("@FTHELLOCALEID", KDDbType.Int32, lcid);
                sqlParams.Add(thelLcidParam); //语言id
                SqlParam bdParam = new SqlParam("@FTBDLFNAME", KDDbType.String, keyWords);
                sqlParams.Add(bdParam); //部门
                SqlParam bdLcidParam = new SqlParam("@FTBDLLOCALEID", KDDbType.Int32, lcid);
                sqlParams.Add(bdLcidParam); //语言id
                SqlParam toplParam = new SqlParam("@FTOPLFNAME", KDDbType.String, keyWords);
                sqlParams.Add(toplParam); //岗位
                SqlParam toplLcidParam = new SqlParam("@FTOPLLOCALEID", KDDbType.Int32, lcid);
                sqlParams.Add(toplLcidParam); //语言id
                // All search alternatives are combined with OR, and that group is then joined to
                // the fixed user filter with AND.
                filterCondition = StringUtils.JoinFilterString(filterCondition, orgCond, "OR");
                filter = StringUtils.JoinFilterString(filter, filterCondition, "AND");

            }
            joinTableSb.Append(joinTable);

            joinTableSb.Append(" WHERE " + filter);
            joinTableSb.Append(" ) T \r\n                    WHERE T.FTMPROWID = 1 ");
            // Hands the assembled SQL to the query builder as a derived table aliased EMP. Its
            // FUSERID is inner-joined to the form's FUSERID key, so only users the subquery
            // returns are loaded.
            ExtJoinTableDescription joinTableDes = new ExtJoinTableDescription
            {
                TableName = joinTableSb.ToString(),
                TableNameAs = "EMP",
                FieldName = "FUSERID",
                ScourceKey = "FUSERID",
                JoinOption = jointype
            };
            parameter.ExtJoinTables.Add(joinTableDes);

            // Parameters are attached only when at least one exists. A search with no key,
            // includeSelf set and no organization or department has none.
            if (sqlParams.Count > 0)
            {
                parameter.SqlParams.AddRange(sqlParams);
            }
            DynamicObject[] selectedObjs = viewService.Load(context, meta.BusinessInfo.GetDynamicObjectType(), parameter);
            return selectedObjs;
        }

        /// <summary>
        /// Reads the department's FLEVELCODE as a scalar, with string.Empty passed as the default.
        /// SearchContactsByDept treats an empty or whitespace result as no department filter.
        /// </summary>
        public string GetDepartmentLevelCode(Context context, int deptId)
        {
            var sql = "SELECT FLEVELCODE FROM T_BD_DEPARTMENT WHERE FDEPTID = @FDEPTID";
            var param = new SqlParam("@FDEPTID", KDDbType.Int32, deptId);
            SqlParam[] paras = { param };
            return DBUtils.ExecuteScalar(context, sql, string.Empty, paras);
        }

        /// <summary>
        /// This overload includes the caller. SearchContacts, by default, leaves the caller out.
        /// </summary>
        public DynamicObject[] GetContactsByOrgDept(Context context, int orgId, int deptId)
        {
            return this.GetContactsByOrgDept(context, orgId, deptId, true);
        }

        /// <summary>
        /// Returns every user in exactly the given department, without sub-departments and without
        /// paging. The user's employee, staff and department records must all be active. A null
        /// context or missing metadata gives null.
        /// </summary>
        public DynamicObject[] GetContactsByOrgDept(Context context, int orgId, int deptId, bool includeSelf)
        {
            if (context == null)
            {
                return null;
            }
            string formId = "SEC_User";
            //联系人是个视图,里面做了大量的数据整理工作，我们只能对联系人视图外面进行过滤了
            IMetaDataService metaService = ServiceHelper.GetService<IMetaDataService>();
            IViewService viewService = ServiceHelper.GetService<IViewService>();
            FormMetadata meta = metaService.Load(context, formId, true) as FormMetadata;
            if (meta == null)
            {
                return null;
            }
            List<SelectorItemInfo> selectFields = new List<SelectorItemInfo>() {
                    new SelectorItemInfo("FUserID"),
                    new SelectorItemInfo("FUserAccount"),
                    new SelectorItemInfo("FName"),
                };
            List<SqlParam> sqlParams = new List<SqlParam>();
            QueryBuilderParemeter parameter = new QueryBuilderParemeter
            {
                FormId = formId,
                SelectItems = selectFields,
                BusinessInfo = meta.BusinessInfo
            };

            // The subquery requires an exact department match and always references @FDEPTID, so
            // that parameter is added unconditionally below. The outer FilterClauseWihtKey then
            // applies the same user-id, status and type exclusions as the search.
            string sqlfilter = " SELECT TSU.FUSERID AS FEMPUSERID\r\n                    FROM T_SEC_USER TSU\r\n                    LEFT JOIN T_HR_EMPINFO THE ON TSU.FLINKOBJECT = THE.FPERSONID\r\n                    LEFT JOIN T_BD_STAFF TBS ON THE.FID = TBS.FEMPINFOID\r\n                    LEFT JOIN T_BD_DEPARTMENT TBD ON TBS.FDEPTID = TBD.FDEPTID\r\n                    WHERE TSU.FFORBIDSTATUS = 'A' AND TSU.FUSERTYPE = '1'\r\n                    AND THE.FFORBIDSTATUS = 'A' \r\n                    AND THE.FDOCUMENTSTATUS = 'C'\r\n                    AND TBS.FFORBIDSTATUS = 'A' \r\n                    AND TBS.FDOCUMENTSTATUS = 'C'\r\n                    AND TBD.FFORBIDSTATUS = 'A' \r\n                    AND TBD.FDOCUMENTSTATUS = 'C'\r\n                    AND TBD.FDEPTID = @FDEPTID ";

            // Adds the use-org condition only for a positive orgId.
            if (orgId > 0)
            {
                sqlfilter += " AND TBD.FUSEORGID = @FUSEORGID ";
                SqlParam orgParam = new SqlParam("@FUSEORGID", KDDbType.Int32, orgId); // 组织
                sqlParams.Add(orgParam);
            }
            ExtJoinTableDescription joinTableDes = new ExtJoinTableDescription
            {
                TableName = sqlfilter,
                TableNameAs = "EMP",
                FieldName = "FEMPUSERID",
                ScourceKey = "FUSERID",
                JoinOption = QueryBuilderParemeter.JoinOption.InnerJoin
            };
            parameter.ExtJoinTables.Add(joinTableDes);

            SqlParam deptParam = new SqlParam("@FDEPTID", KDDbType.Int32, deptId); // 部门
            sqlParams.Add(deptParam);

            parameter.FilterClauseWihtKey = " FUSERID <> 16394 AND FFORBIDSTATUS = 'A' AND FUSERTYPE = '1' ";
            // Excluding the caller adds an @FUSERID condition to the outer filter. That parameter
            // is distinct from the @FDEPTID and @FUSEORGID used inside the subquery.
            if (!includeSelf)
            {
                parameter.FilterClauseWihtKey = StringUtils.JoinFilterString(parameter.FilterClauseWihtKey, " FUSERID <> @FUSERID ", "AND");
                long userId = context.UserId;
                SqlParam userParam = new SqlParam("@FUSERID", KDDbType.Int64, userId); // 排除本人
                sqlParams.Add(userParam);
            }

            parameter.SqlParams.AddRange(sqlParams);
            DynamicObject[] selectedObjs = viewService.Load(context, meta.BusinessInfo.GetDynamicObjectType(), parameter);
            return selectedObjs;
        }

        /// <summary>
        /// 系统用户ID获取姓名
        /// </summary>
        /// <param name="context"></param>
        /// <param name="userId">系统表单:SEC_User 用户ID</param>
        /// <returns>用户姓名</returns>
        public string GetUserName(Context context, long userId)
        {
            // Queries SEC_User for the FNAME of one user id. A null collection or no matching row
            // yields the empty string. If the found row has no name value, Convert.ToString turns
            // the null into the empty string as well.
            QueryBuilderParemeter parameter = new QueryBuilderParemeter();

            parameter.FormId = "SEC_User";
            parameter.SelectItems = SelectorItemInfo.CreateItems("FUSERID", "FNAME");
            parameter.FilterClauseWihtKey = " FUSERID = @FUSERID ";
            parameter.SqlParams.Add(new SqlParam("@FUSERID", KDDbType.Int64, userId));

            IQueryService service = ServiceHelper.GetService<IQueryService>();
            DynamicObjectCollection result = service.GetDynamicObjectCollection(context, parameter, null);
            if (result == null)
            {
                return string.Empty;
            }
            DynamicObject user = result.FirstOrDefault();
            if (user == null)
            {
                return string.Empty;
            }
            object userName;
            user.TryGetValue("FNAME", out userName);
            return Convert.ToString(userName);
        }

        #endregion
    }

}
