/*
 * Sends a notification through a third-party platform sender for a light app and records the
 * outcome. SendMessage validates the message and fills in the app's integration record through
 * GetAppInfo when it is missing. It reads the sender type name from that record, resolves a sender
 * through GetMessageService, and then has WriteLogs save a log row holding the sender's response.
 * GetMapOpenIds separately maps user ids to the open ids stored for a corp id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using System.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Mobile.Contract;
using Kingdee.BOS.Mobile.DataEnties;
using Kingdee.BOS.Mobile.Common;
using Kingdee.BOS.Orm;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.Mobile.App.Core.OtherOpen
{
    /// <summary>
    /// 第三方集成服务
    /// </summary>
    class IntegrationService
    {
        /// <summary>
        /// 通知消息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public MobileResponse SendMessage(Context ctx, MobileMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            // An app is identified either by a preloaded AppInfo record or by a positive
            // CloudAppId; the call is rejected only when both are missing.
            if (message.CloudAppId <= 0 && message.AppInfo == null)
            {
                throw new ArgumentNullException("message.app");
            }
            if (message.Users == null || message.Users.Count == 0)
            {
                throw new ArgumentNullException("message.Users");
            }

            MobileResponse response = new MobileResponse();

            // The looked-up record is stored back on the caller's message. CloudAppId is positive
            // here, so GetAppInfo's zero check cannot fire, but its duplicate-configuration
            // exception is thrown outside the try below and reaches the caller.
            if (message.AppInfo == null)
            {
                // 轻应用信息
                message.AppInfo = GetAppInfo(ctx, message.CloudAppId);

                if (message.AppInfo == null)
                {
                    response.Errcode = -1;
                    response.Errmsg = ResManager.LoadKDString("获取轻应用信息失败。", "00215420030037780", SubSystemType.MOBILE);
                    return response;
                }
            }

            // FAssemblyName holds the type name that GetMessageService resolves with Type.GetType
            // and registers as the sender.
            string assemblyName = Convert.ToString(message.AppInfo["FAssemblyName"]);
            if (string.IsNullOrWhiteSpace(assemblyName))
            {
                response.Errcode = -1;
                response.Errmsg = ResManager.LoadKDString("第三方消息推送没有注册。", "00215420030037781", SubSystemType.MOBILE);
                return response;
            }

            try
            {
                //注册服务               
                IOtherPlatformMessage messageService = GetMessageService(ctx, assemblyName);
                // If the service cannot be obtained, nothing is sent or logged and the response
                // carries Errcode -1.
                if (messageService != null)
                {
                    // 发送消息
                    response = messageService.Send(ctx, message);
                    // A log row is written for every send that returns, whatever its Errcode; if
                    // WriteLogs throws, the catch below overwrites the sender's response with
                    // Errcode -1 and the exception text.
                    WriteLogs(ctx, message, response);
                }
                else
                {
                    response.Errcode = -1;
                    response.Errmsg = ResManager.LoadKDString("注册第三方平台消息服务失败。", "00215420030037783", SubSystemType.MOBILE);
                }
            }
            catch (Exception ex)
            {
                // Failures from the sender or from logging become Errcode -1 with the exception
                // message, so the caller receives a response instead of an exception.
                response.Errcode = -1;
                response.Errmsg = ex.Message;

                MobileLogs.Error("MobileBOS", "IntegrationService.Send", ex);
            }

            return response;
        }

        /// <summary>
        /// Returns the FOPENID of each T_MOB_OPENUSERMAP row for corpId whose FUSERID is among
        /// users. A user with no row adds nothing and one with several rows adds several, so the
        /// result may be shorter or longer than the input, or empty.
        /// </summary>
        public List<string> GetMapOpenIds(Context ctx, string corpId, List<string> users)
        {
            if (string.IsNullOrWhiteSpace(corpId))
            {
                throw new ArgumentNullException("corpId");
            }
            if (users == null || users.Count == 0)
            {
                throw new ArgumentNullException("users");
            }

            List<string> mapUserids = new List<string>();

            // The cardinality comes from the same distinct set that is bound as the table
            // parameter below, so the two stay in step; e.g. users a, a, b give a count of 2 and
            // the array [a, b].
            string sqlWhere = StringUtils.GetSqlWithCardinality(users.Distinct().Count(), "@FUSERID", 1, false);
            string sql = " SELECT FOPENID FROM T_MOB_OPENUSERMAP WHERE FCORPID=@FCORPID and EXISTS (" + sqlWhere + " WHERE FID=FUSERID)";
            Logger.Info("MobileBOS", "OtherMessage.GetOpenUseridList:" + sql);

            List<SqlParam> sqlParams = new List<SqlParam>();
            sqlParams.Add(new SqlParam("@FCORPID", KDDbType.String, corpId));
            sqlParams.Add(new SqlParam("@FUSERID", KDDbType.udt_varchartable, users.Distinct().ToArray()));

            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx,
                sql,
                sqlParams))
            {
                while (dataReader.Read())
                {
                    mapUserids.Add(dataReader.GetString(0));
                }
            }

            return mapUserids;
        }

        private string GetMapUseridList(Context ctx, string corpId, List<string> users)
        {
            // Joins the mapped open ids with commas, e.g. [x, y] becomes "x,y"; the argument
            // checks of GetMapOpenIds apply.
            List<string> mapUsers = GetMapOpenIds(ctx, corpId, users);

            return string.Join(",", mapUsers);
        }

        /// <summary>
        /// Returns the single MOB_IntegrationInfo record for the cloud app id, null when none
        /// exists, and throws when there is more than one. Only zero is rejected up front; a
        /// negative id still runs the query.
        /// </summary>
        public DynamicObject GetAppInfo(Context ctx, int cloudAppId)
        {
            if (cloudAppId == 0)
            {
                throw new ArgumentNullException("cloudAppId");
            }

            QueryBuilderParemeter param = new QueryBuilderParemeter()
            {
                FormId = "MOB_IntegrationInfo",
                SelectItems = SelectorItemInfo.CreateItems("FID", "FCorpId", "FAssemblyName", "FAppId"),
                FilterClauseWihtKey = string.Format("FCloudAppId = @FCloudAppId"),
            };
            param.SqlParams.Add(new SqlParam("@FCloudAppId", KDDbType.Int32, cloudAppId));

            // 查询
            IQueryService queryService = Kingdee.BOS.Contracts.ServiceFactory.GetService<IQueryService>(ctx);
            DynamicObjectCollection dcol = queryService.GetDynamicObjectCollection(ctx, param, null);

            if (dcol == null || dcol.Count == 0)
            {
                return null;
            }
            if (dcol.Count > 1)
            {
                throw new KDBusinessException("Mobile BOS", ResManager.LoadKDString("存在重复的轻应用配置，请检查轻应用列表。", "00215420030037782", SubSystemType.MOBILE));
            }

            return dcol[0];
        }

        #region 消息服务

        /// <summary>
        /// Static, so one lock is shared by every instance and sender registration runs one caller
        /// at a time.
        /// </summary>
        private static object mylock = new object();
        /// <summary>
        /// 获取第三方消息推送服务
        /// </summary>
        /// <returns></returns>
        private IOtherPlatformMessage GetMessageService(Context ctx, string assemblyName)
        {
            IOtherPlatformMessage service;
            bool isExisted = Kingdee.BOS.Mobile.Contract.ServiceFactory._mapServer.TryGetRegisteredService<IOtherPlatformMessage>(typeof(IOtherPlatformMessage).AssemblyQualifiedName, out service);
            // A registered sender is reused only if its type equals the type named by
            // assemblyName, resolved case-insensitively without throwing; if the name does not
            // resolve, Type.GetType returns null, no match is possible, and each call registers
            // again.
            if (isExisted && service.GetType() == Type.GetType(assemblyName, false, true))
            {
                return service;
            }

            // A call whose sender is not the registered one registers it; later callers of the
            // same sender get the registered service.
            lock (mylock)
            {
                try
                {
                    // Maps the interface to assemblyName, then resolves an instance through the
                    // same factory; a failure in either step is logged and the method returns
                    // null.
                    Kingdee.BOS.Mobile.Contract.ServiceFactory._mapServer.Add(typeof(IOtherPlatformMessage), assemblyName);
                    IOtherPlatformMessage oMessageService = Kingdee.BOS.Mobile.Contract.ServiceFactory.GetService<IOtherPlatformMessage>(ctx);

                    return oMessageService;
                }
                catch (Exception ex)
                {
                    MobileLogs.Error("MobileBOS", ResManager.LoadKDString("注册第三方平台消息服务失败。", "00215420030037783", SubSystemType.MOBILE), ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Saves one MOB_OOMessageLogs row with the message fields and the response's Errcode and
        /// Errmsg; the form metadata is loaded again on each call.
        /// </summary>
        private void WriteLogs(Context ctx, MobileMessage message, MobileResponse response)
        {
            //将发送结果记录到订阅号消息日志表
            IMetaDataService svc = ServiceHelper.GetService<IMetaDataService>();
            FormMetadata form = svc.Load(ctx, "MOB_OOMessageLogs") as FormMetadata;
            BusinessInfo info = form.BusinessInfo;

            DynamicObject dataObject = new DynamicObject(info.GetDynamicObjectType());
            // The first property gets a fresh GUID string, so repeated messages still produce
            // distinct rows.
            dataObject[0] = Guid.NewGuid().ToString();
            dataObject["FTitle"] = message.Title;
            dataObject["FSourceType"] = message.SourceType;
            dataObject["FSourceId"] = message.SourceId;
            dataObject["FStatus"] = message.Status;
            // FRemark keeps the content in one string, e.g.
            // title:T,text:X,messageurl:U,picurl:P,UseridList:a,b.
            dataObject["FRemark"] = string.Format("title:{0},text:{1},messageurl:{2},picurl:{3},UseridList:{4}", message.Title, message.Text, message.MessageUrl, message.PicUrl, message.UseridList);
            dataObject["FAppId"] = message.AppId;
            dataObject["FAgentId"] = message.AgentId;
            dataObject["FErrcode"] = response.Errcode;
            dataObject["FErrMsg"] = response.Errmsg;

            //保存
            IBusinessDataService service = ServiceHelper.GetService<IBusinessDataService>();
            service.Save(ctx, dataObject);
        }

        #endregion
    }
}
