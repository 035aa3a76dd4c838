// Stand-in for the host platform's services and contracts, answering from the data center's tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.UserManager;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Messages;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm
{
    public class OperateOption { }
}

namespace Kingdee.BOS.BusinessEntity.UserManager
{
    public class UserOptionConfig
    {
        public bool UserPhoneEncry { get; set; }
    }
}

namespace Kingdee.BOS.Core
{
    public enum ScheduleStatus { Disable, Enable, Running, Abort }

    public class Schedule
    {
        public string Parameters { get; set; }
        public ScheduleStatus Status { get; set; }
    }
}

namespace Kingdee.BOS.Core.Permission
{
    public class ObjectPermissionAction
    {
        public ObjectPermissionAction(string id, string number, int permissionControl, string invName)
        {
            Id = id;
            Number = number;
            PermissionControl = permissionControl;
            InvName = invName;
        }

        public string Id { get; }
        public string Number { get; }
        public int PermissionControl { get; }
        /// <summary>The permission item of the object.</summary>
        public string InvName { get; }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public class OQLFilterItem
    {
        public string FilterString { get; set; }
    }

    public class OQLFilterHeadEntityItem : OQLFilterItem { }

    public class OQLFilter : List<OQLFilterItem> { }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public interface IOperationResult
    {
        bool IsSuccess { get; set; }
        List<DynamicObject> SuccessDataEnity { get; }
    }

    public class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; }
        public List<DynamicObject> SuccessDataEnity { get; } = new List<DynamicObject>();
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class BeginOperationTransactionArgs
    {
        public BeginOperationTransactionArgs(DynamicObject[] dataEntitys)
        {
            DataEntitys = dataEntitys;
        }

        public DynamicObject[] DataEntitys { get; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; internal set; }

        public virtual void BeginOperationTransaction(Args.BeginOperationTransactionArgs e) { }
    }
}

namespace Kingdee.BOS.Contracts.Messages
{
    public interface IQYWeiXinService
    {
        bool HasDefaultAgent(Context ctx);
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IScheduleService
    {
        void Run(Context ctx, Schedule schedule);
    }

    public interface ISystemParameterService
    {
        DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId, long userId, bool loadAll);
    }

    public interface IMetaDataService
    {
        FormMetadata Load(Context ctx, string formId, bool loadReference = true);
    }

    public interface ISaveService
    {
        IOperationResult Save(Context ctx, DynamicObject[] dataEntities);
        IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, string operationNumber);
    }

    public interface IDeleteService
    {
        void Delete(Context ctx, string[] ids, DynamicObjectType type);
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter parameter);
        DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type);
    }

    public interface IQueryService
    {
        DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter parameter, List<SqlParam> paramList = null);
    }

    public interface IBusinessDataService
    {
        DynamicObject[] Save(Context ctx, DynamicObject[] dataEntities, OperateOption option);
        DynamicObject Save(Context ctx, DynamicObject dataEntity);
    }

    public interface IUserXunTongService
    {
        UserOptionConfig GetUserOperationConfig(Context ctx);
    }

    public interface IUserParameterService
    {
        string Load(Context ctx, string formId, long userId, string parameterKey);
    }

    public interface IPermissionService
    {
        List<ObjectPermissionAction> GetAllowFuncList(Context ctx, List<ObjectPermissionAction> actions, long orgId);
    }

    public interface IDBService
    {
        IDataReader ExecuteReader(Context ctx, string sql);
    }

    public interface IPublicAccountService
    {
        DynamicObject GetPublicAccountByID(Context ctx, long id);
    }

    public interface IScheduleBusinessService
    {
        Schedule GetScheduleByTypeId(Context ctx, string scheduleTypeId);
    }

    public interface IDataCenterService
    {
        List<DataCenter> GetMobileDataCenterList(string accountId);
    }

    public static class ServiceFactory
    {
        public static T GetService<T>(Context ctx) => App.ServiceHelper.GetService<T>();

        public static IDataCenterService GetDataCenterService(string url) => GetService<IDataCenterService>(null);

        public static IUserXunTongService GetUserXunTongService(Context ctx) => GetService<IUserXunTongService>(ctx);
    }

    /// <summary>The host's services, one class answering every contract from the context's database.</summary>
    internal class HostServices : ISystemParameterService, IMetaDataService, ISaveService, IDeleteService, IViewService, IQueryService,
        IBusinessDataService, IUserXunTongService, IUserParameterService, IPermissionService, IDBService, IPublicAccountService,
        IScheduleBusinessService, IDataCenterService, IQYWeiXinService
    {
        /// <summary>
        /// The organisation, account book, user and loadAll arguments are ignored, and the first
        /// row of the form's table is answered whatever they are, unlike the platform, which reads
        /// the parameters kept for the organisation and account book asked for.
        /// </summary>
        public DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId, long userId, bool loadAll)
        {
            var type = FormMetadata.Load(formId).BusinessInfo.GetDynamicObjectType();
            return FormStore.Select(ctx, type, "", "", new List<SqlParam>(), "LIMIT 1").FirstOrDefault();
        }

        public FormMetadata Load(Context ctx, string formId, bool loadReference = true) => FormMetadata.Load(formId);

        public IOperationResult Save(Context ctx, DynamicObject[] dataEntities)
        {
            FormStore.Save(ctx, dataEntities);
            var result = new OperationResult { IsSuccess = true };
            result.SuccessDataEnity.AddRange(dataEntities);
            return result;
        }

        public IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option, string operationNumber) => Save(ctx, dataEntities);

        public void Delete(Context ctx, string[] ids, DynamicObjectType type) => FormStore.Delete(ctx, ids, type);

        public DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter p)
        {
            var joins = string.Concat(p.ExtJoinTables.Select(j => $" {(j.JoinOption == QueryBuilderParemeter.JoinOption.InnerJoin ? "INNER" : "LEFT")} JOIN ({j.TableName}) {j.TableNameAs} ON {j.TableNameAs}.{j.FieldName} = t.{j.ScourceKey}"));
            var paging = p.Limit > 0 ? $"LIMIT {p.Limit} OFFSET {p.StartRow}" : "";
            return FormStore.Select(ctx, type, joins, p.FilterClauseWihtKey, p.SqlParams, paging);
        }

        public DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type) => FormStore.Load(ctx, new[] { pk }, type).FirstOrDefault();

        public DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter parameter, List<SqlParam> paramList = null) => FormStore.Query(ctx, parameter);

        public DynamicObject[] Save(Context ctx, DynamicObject[] dataEntities, OperateOption option)
        {
            FormStore.Save(ctx, dataEntities);
            return dataEntities;
        }

        public DynamicObject Save(Context ctx, DynamicObject dataEntity) => Save(ctx, new[] { dataEntity }, null)[0];

        public UserOptionConfig GetUserOperationConfig(Context ctx) => new UserOptionConfig
        {
            UserPhoneEncry = DBUtils.ExecuteScalar(ctx, "SELECT FUSERPHONEENCRY FROM T_BAS_USEROPTIONCONFIG", "0") == "1"
        };

        public string Load(Context ctx, string formId, long userId, string parameterKey) =>
            DBUtils.ExecuteScalar(ctx, "SELECT FVALUE FROM T_BAS_USERPARAMETER WHERE FUSERID = @FUSERID AND FFORMID = @FFORMID AND FPARAMKEY = @FPARAMKEY", (string)null,
                new SqlParam("@FUSERID", KDDbType.Int64, userId), new SqlParam("@FFORMID", KDDbType.String, formId), new SqlParam("@FPARAMKEY", KDDbType.String, parameterKey));

        /// <summary>The actions the user holds a permission row for, in the organisation asked or, for -99, in any.</summary>
        public List<ObjectPermissionAction> GetAllowFuncList(Context ctx, List<ObjectPermissionAction> actions, long orgId) =>
            actions.Where(a => DBUtils.ExecuteScalar(ctx, "SELECT COUNT(1) FROM T_SEC_USERPERMISSION WHERE FUSERID = @FUSERID AND FOBJECTTYPEID = @FOBJECTTYPEID AND FPERMISSIONITEMID = @FPERMISSIONITEMID AND (@FORGID = -99 OR FORGID = @FORGID)", 0,
                new SqlParam("@FUSERID", KDDbType.Int64, ctx.UserId), new SqlParam("@FOBJECTTYPEID", KDDbType.String, a.Id),
                new SqlParam("@FPERMISSIONITEMID", KDDbType.String, a.InvName), new SqlParam("@FORGID", KDDbType.Int64, orgId)) > 0).ToList();

        public IDataReader ExecuteReader(Context ctx, string sql) => DBUtils.ExecuteReader(ctx, sql);

        public DynamicObject GetPublicAccountByID(Context ctx, long id) =>
            DBUtils.ExecuteDynamicObject(ctx, "SELECT FACCOUNTID AS AccountID, FACCOUNTKEY AS ACCOUNTKEY FROM T_BAS_PUBLICACCOUNT WHERE FID = @FID", null, null, CommandType.Text,
                new SqlParam("@FID", KDDbType.Int64, id)).FirstOrDefault();

        public Schedule GetScheduleByTypeId(Context ctx, string scheduleTypeId) =>
            DBUtils.ExecuteDynamicObject(ctx, "SELECT FSTATUS, FPARAMETERS FROM T_BAS_SCHEDULEINFO WHERE FSCHEDULETYPEID = @FID", null, null, CommandType.Text,
                new SqlParam("@FID", KDDbType.String, scheduleTypeId))
            .Select(r => new Schedule { Status = (ScheduleStatus)Convert.ToInt32(r["FSTATUS"]), Parameters = (string)r["FPARAMETERS"] }).FirstOrDefault();

        public List<DataCenter> GetMobileDataCenterList(string accountId) => DataCenter.All.Where(d => d.MobileEnabled).ToList();

        public bool HasDefaultAgent(Context ctx) => DBUtils.ExecuteScalar(ctx, "SELECT COUNT(1) FROM T_BAS_QYWXAGENT WHERE FISDEFAULT = '1'", 0) > 0;
    }
}

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        private static readonly HostServices Services = new HostServices();

        public static T GetService<T>() => (T)(object)Services;
    }
}
