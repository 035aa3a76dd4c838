/*
 * Declares the other mobile service contracts, each taking the caller's Context first:
 * configuration checking, DingTalk and other-platform messaging answered by MobileResponse, push
 * notifications, workflow statistics and CRM activity saving.
 */
using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity.Mobile;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Mobile.DataEnties;
using Kingdee.BOS.Mobile.Push;
using Kingdee.BOS.Mobile.Stat;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Mobile.Contract
{
    /// <summary>
    /// 工具服务
    /// </summary>
    public interface IToolsService
    {
        DynamicObject ConfigCheck(Context ctx, DynamicObject dataObject);
    }

    /// <summary>
    /// 钉钉消息服务
    /// </summary>
    public interface IDingDingService
    {
        MobileResponse AsyncSend(Context ctx, MobileMessage message);
        /// <summary>
        /// agentId is a string here and taskId a long; the progress and result calls take the same
        /// pair.
        /// </summary>
        string GetSendProgress(Context ctx, string agentId, long taskId);
        string GetSendResult(Context ctx, string agentId, long taskId);
        /// <summary>
        /// cloudAppId is the same int id that MobileMessage.CloudAppId carries.
        /// </summary>
        DynamicObject GetDingDingAppInfo(Context ctx, int cloudAppId);
    }

    /// <summary>
    /// 第三方平台集成服务
    /// </summary>
    public interface IOtherOpenService
    {
        MobileResponse SendMessage(Context ctx, MobileMessage message);
        DynamicObject GetAppInfo(Context ctx, int cloudAppId);
        List<string> GetMapOpenIds(Context ctx, string corpId, List<string> userIds);
    }

    /// <summary>
    /// 其它平台消息，由轻应用配置的程序集实现
    /// </summary>
    public interface IOtherPlatformMessage
    {
        /// <summary>
        /// Takes the same message and response types as IOtherOpenService.SendMessage, but this
        /// contract has Send as its only method.
        /// </summary>
        MobileResponse Send(Context ctx, MobileMessage message);
    }

    /// <summary>
    /// 推送服务
    /// </summary>
    public interface IPushNotificationService
    {
        /// <summary>
        /// Takes a whole batch, and each PushMessage names its own app and recipients.
        /// </summary>
        void Send(Context ctx, PushMessage[] messages);
        void RegisterEnterPrice(Context ctx, DynamicObject dataObject);
    }

    /// <summary>
    /// 工作流统计服务
    /// </summary>
    public interface IWorkFlowStatService
    {
        WorkFlowStat GetWorkFlowStat(Context ctx, StatTimeType timeType);
        DynamicObjectCollection GetMaxCostProcs(Context ctx, StatTimeType timeType, int count);
        DynamicObjectCollection GetMaxCostUsers(Context ctx, StatTimeType timeType, StatClientType clientType, int count);
    }

    /// <summary>
    /// CRM移动服务
    /// </summary>
    public interface ICRMMobileService
    {
        IOperationResult SaveCRMActivity(Context ctx, CRMActivityInfo activity);
    }
}
