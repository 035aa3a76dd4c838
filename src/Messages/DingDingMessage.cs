/*
 * Sends link messages to platform users through DingTalk's corporate-conversation API and reads
 * back the progress and result of a send task. AsyncSend first resolves the app configuration,
 * either from the message or from the MOB_DDCorpInfo form by cloud app id. It then maps user ids
 * to DingTalk open ids for the app's corp, gets an access token, calls asyncsend_v2 and saves a
 * MOB_DDMessageLogs row. Progress and result queries find the configuration by agent id instead
 * and return DingTalk's reply as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using Kingdee.BOS.Mobile.DataEnties;
using Kingdee.BOS.Mobile.Common;
using Kingdee.BOS.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm;
using Kingdee.BOS.JSON;

using DingTalk.Api;
using DingTalk.Api.Request;
using DingTalk.Api.Response;

namespace Kingdee.BOS.Mobile.App.Core.Messages
{
    /// <summary>
    /// Holds no fields; every method works from its arguments and from database or service lookups,
    /// so DingDingService creates a fresh instance per call.
    /// </summary>
    internal class DingDingMessage
    {
        #region Message

        /// <summary>
        /// Argument faults throw, while configuration faults and missing user mappings come back as
        /// a response with a nonzero Errcode. A failure in the API call or in logging is logged and
        /// comes back as Errcode -1 with the exception's message.
        /// </summary>
        public MobileResponse AsyncSend(Context ctx, MobileMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            // An app is identified either by a positive CloudAppId or by a preloaded AppInfo row;
            // when AppInfo is present, CloudAppId may be 0 and is logged as is.
            if (message.CloudAppId <= 0 && message.AppInfo == null)
            {
                throw new ArgumentNullException("message.app");
            }

            if (message.Users == null || message.Users.Count == 0)
            {
                throw new ArgumentNullException("message.Users");
            }

            var response = new MobileResponse();

            // The lookup only runs when AppInfo is absent, and the check above guarantees
            // CloudAppId is positive then. A missing row becomes Errcode -1 here, but duplicate
            // rows make GetDingDingAppInfo throw, and that exception reaches the caller because it
            // is outside the try block.
            if (message.AppInfo == null)
            {
                message.AppInfo = GetDingDingAppInfo(ctx, message.CloudAppId);
                if (message.AppInfo == null)
                {
                    response.Errcode = -1;
                    response.Errmsg = ResManager.LoadKDString("获取钉钉微应用信息失败。", "00215420030037784", SubSystemType.BOS);
                    return response;
                }
            }

            // These four names are the ones GetDingDingAppInfo selects, so a caller-supplied
            // AppInfo must use the same names. A value that is not a string reads as null and
            // fails the blank checks below, each of which returns Errcode -1.
            var corpId = message.AppInfo["FCorpId"] as string;
            var agentId = message.AppInfo["FAgentId"] as string;
            var appKey = message.AppInfo["FAppKey"] as string;
            var appSecret = message.AppInfo["FAppSecret"] as string;
            if (string.IsNullOrWhiteSpace(corpId))
            {
                response.Errcode = -1;
                response.Errmsg = ResManager.LoadKDString("钉钉微应用企业Id为空。", "00215420030037785", SubSystemType.BOS);
                return response;
            }

            if (string.IsNullOrWhiteSpace(agentId))
            {
                response.Errcode = -1;
                response.Errmsg = ResManager.LoadKDString("钉钉微应用agentId为空。", "00215420030037786", SubSystemType.BOS);
                return response;
            }

            if (string.IsNullOrWhiteSpace(appKey))
            {
                response.Errcode = -1;
                response.Errmsg = ResManager.LoadKDString("钉钉微应用appKey为空。", "00215420030037787", SubSystemType.BOS);
                return response;
            }

            if (string.IsNullOrWhiteSpace(appSecret))
            {
                response.Errcode = -1;
                response.Errmsg = ResManager.LoadKDString("钉钉微应用appSecret为空。。", "00215420030037788", SubSystemType.BOS);
                return response;
            }

            // The token is fetched before user mapping; if it comes back blank, AsyncSendV2 throws
            // inside the try block below, giving Errcode -1.
            var accessToken = DingTalkClientContainer.TryGetToken(appKey, appSecret);
            var ddUserIdList = GetDingDingUseridList(ctx, corpId, message.Users);
            // An empty list means none of the users has a DingTalk mapping for this corp; this is
            // the only path that returns -100001.
            if (string.IsNullOrWhiteSpace(ddUserIdList))
            {
                response.Errcode = -100001;
                response.Errmsg = ResManager.LoadKDString("没有找到对应的钉钉用户。",
                    "00215420030037789", SubSystemType.BOS);
                return response;
            }

            // Convert.ToInt64 runs outside the try block, so a non-numeric or out-of-range agentId
            // throws FormatException or OverflowException to the caller. A value of "0" or a
            // negative value passes here and is rejected by AsyncSendV2 as Errcode -1. Title, Text
            // and MessageUrl are copied unchecked and validated there too.
            var req = new MessageRequest()
            {
                UseridList = ddUserIdList,
                AgentId = Convert.ToInt64(agentId),
                AccessToken = accessToken,
                Title = message.Title,
                Text = message.Text,
                MessageUrl = message.MessageUrl,
                PicUrl = message.PicUrl,
                Context = ctx,
                CloudAppId = message.CloudAppId,
            };

            try
            {
                // MobileMessage is attached after the send and before WriteLogs, which reads its
                // SourceType, SourceId and Status.
                var ddres = AsyncSendV2(req);
                req.MobileMessage = message;
                // If saving the log row throws, the response becomes -1 even though the DingTalk
                // call has already run.
                WriteLogs(req, ddres);
                Logger.Info("MobileBOS", "DingDingMessage.CorpconversationAsyncsend:" + ddres.Errcode + "/" + ddres.Errmsg + "/" + ddres.TaskId);

                // The caller receives DingTalk's own code and message. The TaskId needed by
                // GetSendProgress and GetSendResult is kept only in the log row and the info log
                // line.
                response.Errcode = ddres.Errcode;
                response.Errmsg = ddres.Errmsg;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "Mobile", ex.Message, ex);
                response.Errcode = -1;
                response.Errmsg = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Maps platform user ids to DingTalk open ids for one corp through T_MOB_DDUSERMAP and
        /// returns them comma-joined, the form AsyncSendV2 sends as UseridList.
        /// </summary>
        private string GetDingDingUseridList(Context ctx, string corpId, List<string> users)
        {
            if (string.IsNullOrWhiteSpace(corpId))
            {
                throw new ArgumentNullException("corpId");
            }

            if (users == null || users.Count == 0)
            {
                throw new ArgumentNullException("users");
            }
            var resData = new List<string>();
            // The fragment is closed with WHERE FID=FUSERID, so it reads the @FUSERID table-valued
            // parameter as rows with an FID column. The distinct count is passed so the fragment
            // matches the number of rows bound below.
            var whereInSql = StringUtils.GetSqlWithCardinality(users.Distinct().Count(), "@FUSERID", 1);
            var sql = " SELECT FOPENID FROM T_MOB_DDUSERMAP WHERE FCORPID=@FCORPID and EXISTS (" + whereInSql + " WHERE FID=FUSERID)";
            var sqlParams = new List<SqlParam>
            {
                new SqlParam("@FCORPID", KDDbType.String, corpId),
                new SqlParam("@FUSERID", KDDbType.udt_varchartable, users.Distinct().ToArray())
            };
            using (var reader = DBUtils.ExecuteReader(ctx, sql, sqlParams))
            {
                // Each matching mapping row yields one open id. Users with no row are skipped
                // without notice, and a user with two rows for the corp contributes two ids.
                while (reader.Read())
                {
                    resData.Add(reader.GetString(0));
                }
            }

            // Example: mapped ids a1 and b2 give "a1,b2". No match gives an empty string, which
            // AsyncSend turns into -100001.
            return string.Join(",", resData);
        }

        /// <summary>
        /// Returns the single MOB_DDCorpInfo row for a cloud app id, or null when none exists, and
        /// throws KDBusinessException when there is more than one. Only 0 is rejected up front; a
        /// negative id goes on to the query.
        /// </summary>
        public DynamicObject GetDingDingAppInfo(Context ctx, int cloudAppId)
        {
            if (cloudAppId == 0)
            {
                throw new ArgumentNullException("cloudAppId");
            }

            var queryBuilderParemeter = new QueryBuilderParemeter();
            queryBuilderParemeter.FormId = "MOB_DDCorpInfo";
            queryBuilderParemeter.SelectItems = SelectorItemInfo.CreateItems("FID", "FCorpId", "FAgentId", "FAppKey", "FAppSecret");
            queryBuilderParemeter.FilterClauseWihtKey = "FCloudAppId = @FCloudAppId";
            queryBuilderParemeter.SqlParams.Add(new SqlParam("@FCloudAppId", KDDbType.Int32, cloudAppId));

            var queryService = ServiceFactory.GetService<IQueryService>(ctx);
            DynamicObjectCollection ddcolls = queryService.GetDynamicObjectCollection(ctx, queryBuilderParemeter);

            if (ddcolls == null || ddcolls.Count == 0)
            {
                return null;
            }

            if (ddcolls.Count > 1)
            {
                throw new KDBusinessException("Mobile BOS", ResManager.LoadKDString("存在重复的轻应用配置，请检查钉钉微应用列表。",
                    "00215420030037790", SubSystemType.BOS));
            }

            return ddcolls[0];
        }

        /// <summary>
        /// Runs the same query as GetDingDingAppInfo but filters by the agent id string, and a
        /// missing row throws instead of returning null.
        /// </summary>
        private DynamicObject GetDingDingAppInfoByAgentId(Context ctx, string agentId)
        {
            if (string.IsNullOrWhiteSpace(agentId))
            {
                throw new ArgumentNullException("agentId");
            }

            var queryBuilderParemeter = new QueryBuilderParemeter();
            queryBuilderParemeter.FormId = "MOB_DDCorpInfo";
            queryBuilderParemeter.SelectItems = SelectorItemInfo.CreateItems("FID", "FCorpId", "FAgentId", "FAppKey", "FAppSecret");
            queryBuilderParemeter.FilterClauseWihtKey = "FAgentId = @FAgentId";
            queryBuilderParemeter.SqlParams.Add(new SqlParam("@FAgentId", KDDbType.String, agentId));
            var queryService = ServiceFactory.GetService<IQueryService>(ctx);
            DynamicObjectCollection ddcolls = queryService.GetDynamicObjectCollection(ctx, queryBuilderParemeter);
            if (ddcolls == null || ddcolls.Count == 0)
            {
                throw new KDBusinessException("Mobile BOS",ResManager.LoadKDString("获取钉钉微应用信息失败。",
                    "00215420030037784", SubSystemType.BOS));
            }

            if (ddcolls.Count > 1)
            {
                throw new KDBusinessException("Mobile BOS", ResManager.LoadKDString("存在重复的轻应用配置，请检查钉钉微应用列表。",
                    "00215420030037790", SubSystemType.BOS));
            }

            return ddcolls[0];
        }

        /// <summary>
        /// Looks up the app by agentId to get its key and secret, then asks DingTalk for the
        /// progress of taskId and returns the reply as JSON. taskId must be positive.
        /// </summary>
        public string GetSendProgress(Context ctx, string agentId,long taskId)
        {
            if (string.IsNullOrWhiteSpace(agentId))
            {
                throw new ArgumentNullException("agentId");
            }

            if (taskId <= 0)
            {
                throw new ArgumentNullException("taskId");
            }

            var weapp = GetDingDingAppInfoByAgentId(ctx, agentId);
            if (weapp == null)
            {
                throw new KDBusinessException("Mobile BOS", ResManager.LoadKDString("获取钉钉微应用信息失败。",
                    "00215420030037784", SubSystemType.BOS));
            }

            if (weapp["FAgentId"] == null)
            {
                throw new KDBusinessException("Mobile BOS", ResManager.LoadKDString("钉钉微应用AgentId为空。",
                    "00215420030037786", SubSystemType.BOS));
            }
            long agentIdLong = 0;
            // TryParse leaves 0 for text that is not a number. For example, an agentId of "abc"
            // that matched a configuration row yields 0, and the private overload then throws
            // ArgumentNullException for agentId.
            long.TryParse(agentId, out agentIdLong);
            var appKey = weapp["FAppKey"] as string;
            var appSecret = weapp["FAppSecret"] as string;
            // The token comes from the key and secret of the row found by agentId.
            string accessToken = DingTalkClientContainer.TryGetToken(appKey, appSecret);
            var ddres = GetSendProgress(agentIdLong, taskId, accessToken);

            // The whole SDK response object is serialized, so its property names define the JSON
            // that callers parse.
            return KDObjectConverter.SerializeObject(ddres);
        }


        /// <summary>
        /// Follows the same steps and checks as GetSendProgress but asks for the send result of the
        /// task.
        /// </summary>
        public string GetSendResult(Context ctx, string agentId, long taskId)
        {
            if (string.IsNullOrWhiteSpace(agentId))
            {
                throw new ArgumentNullException("agentId");
            }

            if (taskId <= 0)
            {
                throw new ArgumentNullException("taskId");
            }

            var weapp = GetDingDingAppInfoByAgentId(ctx, agentId);
            if (weapp == null)
            {
                throw new KDBusinessException("Mobile BOS", ResManager.LoadKDString("获取钉钉微应用信息失败。",
                    "00215420030037784", SubSystemType.BOS));
            }

            if (weapp["FAgentId"] == null)
            {
                throw new KDBusinessException("Mobile BOS", ResManager.LoadKDString("钉钉微应用AgentId为空。",
                    "00215420030037786", SubSystemType.BOS));
            }

            long agentIdLong = 0;
            long.TryParse(agentId, out agentIdLong);
            var appKey = weapp["FAppKey"] as string;
            var appSecret = weapp["FAppSecret"] as string;
            string accessToken = DingTalkClientContainer.TryGetToken(appKey, appSecret);
            var ddres = GetSendResult(agentIdLong, taskId, accessToken);
            var json = KDObjectConverter.SerializeObject(ddres);
            return json;
        }

        #endregion

        #region 钉钉接口

        /// <summary>
        /// Checks every required field, then builds a link-type message limited to the listed users
        /// and posts it with the access token. Each check throws ArgumentNullException, which
        /// AsyncSend catches and reports as Errcode -1.
        /// </summary>
        private OapiMessageCorpconversationAsyncsendV2Response AsyncSendV2(MessageRequest msgreq)
        {
            if (msgreq == null)
            {
                throw new ArgumentNullException("msgreq");
            }

            if (string.IsNullOrWhiteSpace(msgreq.UseridList))
            {
                throw new ArgumentNullException("msgreq.UseridList");
            }

            if (msgreq.AgentId <= 0)
            {
                throw new ArgumentNullException("msgreq.AgentId");
            }

            if (string.IsNullOrWhiteSpace(msgreq.AccessToken))
            {
                throw new ArgumentNullException("msgreq.AccessToken");
            }

            if (string.IsNullOrWhiteSpace(msgreq.Title))
            {
                throw new ArgumentNullException("msgreq.Title");
            }

            if (string.IsNullOrWhiteSpace(msgreq.Text))
            {
                throw new ArgumentNullException("msgreq.Text");
            }

            if (string.IsNullOrWhiteSpace(msgreq.MessageUrl))
            {
                throw new ArgumentNullException("msgreq.MessageUrl");
            }

            var req = new OapiMessageCorpconversationAsyncsendV2Request();
            req.UseridList = msgreq.UseridList;
            req.AgentId = msgreq.AgentId;
            // ToAllUser false keeps delivery to the users in UseridList only.
            req.ToAllUser = false;
            var msg = new OapiMessageCorpconversationAsyncsendV2Request.MsgDomain();
            msg.Msgtype = "link";
            msg.Link = new OapiMessageCorpconversationAsyncsendV2Request.LinkDomain();
            msg.Link.Title = msgreq.Title;
            msg.Link.Text = msgreq.Text;
            msg.Link.MessageUrl = msgreq.MessageUrl;
            msg.Link.PicUrl = msgreq.PicUrl;
            // PicUrl is the only optional content field; a blank one is replaced with the fixed
            // text "MobileBOS" before sending.
            if (string.IsNullOrWhiteSpace(msg.Link.PicUrl))
            {
                msg.Link.PicUrl = "MobileBOS";
            }
            req.Msg_ = msg;
            // A new client is created on every call; nothing is cached between sends.
            IDingTalkClient client = new DefaultDingTalkClient("https://oapi.dingtalk.com/topapi/message/corpconversation/asyncsend_v2");

            var response = client.Execute(req, msgreq.AccessToken);

            return response;
        }


        /// <summary>
        /// Validates the ids and token, then calls the getsendprogress endpoint. agentId arrives as
        /// 0 when the public overload could not parse it, and is rejected here.
        /// </summary>
        private OapiMessageCorpconversationGetsendprogressResponse GetSendProgress(long agentId, long taskId, string accessToken)
        {
            if (agentId <= 0)
            {
                throw new ArgumentNullException("agentId");
            }

            if (taskId <= 0)
            {
                throw new ArgumentNullException("taskId");
            }

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentNullException("accessToken");
            }
            IDingTalkClient client = new DefaultDingTalkClient("https://oapi.dingtalk.com/topapi/message/corpconversation/getsendprogress");
            OapiMessageCorpconversationGetsendprogressRequest req = new OapiMessageCorpconversationGetsendprogressRequest();
            req.AgentId = agentId;
            req.TaskId = taskId;
            var response = client.Execute(req, accessToken);

            return response;
        }

        /// <summary>
        /// Applies the same checks as the progress query, against the getsendresult endpoint.
        /// </summary>
        private OapiMessageCorpconversationGetsendresultResponse GetSendResult(long agentId, long taskId, string accessToken)
        {
            if (agentId <= 0)
            {
                throw new ArgumentNullException("agentId");
            }

            if (taskId <= 0)
            {
                throw new ArgumentNullException("taskId");
            }

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentNullException("accessToken");
            }
            IDingTalkClient client = new DefaultDingTalkClient("https://oapi.dingtalk.com/topapi/message/corpconversation/getsendresult");
            OapiMessageCorpconversationGetsendresultRequest req = new OapiMessageCorpconversationGetsendresultRequest();
            req.AgentId = agentId;
            req.TaskId = taskId;
            var response = client.Execute(req, accessToken);

            return response;
        }


        /// <summary>
        /// The recall request identifies the task through MsgTaskId, while the progress and result
        /// requests use TaskId.
        /// </summary>
        private OapiMessageCorpconversationRecallResponse Recall(long agentId, long taskId, string accessToken)
        {
            if (agentId <= 0)
            {
                throw new ArgumentNullException("agentId");
            }

            if (taskId <= 0)
            {
                throw new ArgumentNullException("taskId");
            }

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentNullException("accessToken");
            }
            IDingTalkClient client = new DefaultDingTalkClient("https://oapi.dingtalk.com/topapi/message/corpconversation/recall");
            OapiMessageCorpconversationRecallRequest req = new OapiMessageCorpconversationRecallRequest();
            req.AgentId = agentId;
            req.MsgTaskId = taskId;
            var response = client.Execute(req, accessToken);

            return response;
        }
        #endregion

        /// <summary>
        /// Builds one MOB_DDMessageLogs row from the request and DingTalk's reply and saves it.
        /// msgreq.MobileMessage must be set beforehand, because three fields are read from it.
        /// </summary>
        private void WriteLogs(MessageRequest msgreq, OapiMessageCorpconversationAsyncsendV2Response response)
        {
            var metaDataService = ServiceHelper.GetService<IMetaDataService>();
            var formMetadata = metaDataService.Load(msgreq.Context, "MOB_DDMessageLogs", true) as FormMetadata;
            var businessInfo = formMetadata.BusinessInfo;
            var logObject = new DynamicObject(businessInfo.GetDynamicObjectType());
            // Index 0 is the first property of the form's object type; it gets a fresh GUID string
            // for each log row.
            logObject[0] = Guid.NewGuid().ToString();
            // This is 0 when AppInfo was supplied on the message instead of looked up.
            logObject["FCloudAppId_Id"] = msgreq.CloudAppId;
            logObject["FTitle"] = msgreq.Title;
            logObject["FSourceType"] = msgreq.MobileMessage.SourceType;
            logObject["FSourceId"] = msgreq.MobileMessage.SourceId;
            logObject["FStatus"] = msgreq.MobileMessage.Status;
            // Packs the content and recipients into one string, for example
            // "title:T,text:X,messageurl:U,picurl:,UseridList:a1,b2". PicUrl is logged as the
            // caller gave it, without the blank fallback applied in AsyncSendV2.
            logObject["FRemark"] = string.Format("title:{0},text:{1},messageurl:{2},picurl:{3},UseridList:{4}",
                msgreq.Title, msgreq.Text, msgreq.MessageUrl, msgreq.PicUrl, msgreq.UseridList);
            logObject["FAgentId"] = msgreq.AgentId.ToString();
            // TaskId and Errcode are stored as text.
            logObject["FTaskId"] = response.TaskId.ToString();
            logObject["FErrcode"] = response.Errcode.ToString();
            logObject["FErrMsg"] = response.ErrMsg;
            var businessDataService = ServiceHelper.GetService<IBusinessDataService>();
            // Saves under the request's context, with a null option argument.
            businessDataService.Save(msgreq.Context, new DynamicObject[] { logObject }, null);
        }

        #region 辅助对象
        /// <summary>
        /// 消息请求。
        /// </summary>
        private class MessageRequest
        {
            /// <summary>
            /// 执行的账套上下文
            /// </summary>
            public Context Context { get; set; }

            /// <summary>
            /// 轻应用Id
            /// </summary>
            public int CloudAppId { get; set; }
            /// <summary>
            /// 钉钉微应用Id
            /// </summary>
            public long AgentId { get; set; }
            /// <summary>
            /// 应用调用钉钉开放平台相关接口的唯一凭证
            /// </summary>
            public string AccessToken { get; set; }

            /// <summary>
            /// Comma-separated DingTalk open ids produced by GetDingDingUseridList.
            /// </summary>
            public string UseridList { get; set; }

            public string Title { get; set; }

            public string Text { get; set; }

            /// <summary>
            /// Required by AsyncSendV2, as are Title and Text; PicUrl below is optional.
            /// </summary>
            public string MessageUrl { get; set; }

            public string PicUrl { get; set; }
            /// <summary>
            /// 移动消息对象
            /// </summary>
            public MobileMessage MobileMessage { get; set; }
        }
        #endregion
    }

}
