/*
 * Sends push messages to a notification server and registers an enterprise record there. The
 * constructor reads the system parameter object "BOS_XunTongConfig" and derives both base URLs
 * from its FPushUrl. Send is the entry point for pushing. It checks the FPushNotification switch,
 * gets a token from the OAuth endpoint using the configured FEID and FSecret, then posts each
 * message as its own form field. RegisterEnterPrice may replace the URLs, gets and caches a
 * data-center context, then loads or creates a "MOB_MSG_Register" record and saves it through
 * service proxies pointed at the K3Cloud URL.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.AppServer;
using Kingdee.BOS.Log;
using Kingdee.BOS.Mobile.Push;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Kingdee.BOS.Mobile.App.Core.Push
{
    /// <summary>
    /// 移动消息推送服务端。
    /// </summary>
    class PushNotificationServer : AppServerObject
    {
        /// <summary>
        /// Base URL of the push server. Every assignment to it in this class leaves it ending with
        /// '/', so endpoint paths are appended to it directly.
        /// </summary>
        private string _serverUrl = "http://notify.example/";
        /// <summary>
        /// Derived as _serverUrl plus "K3Cloud/". The constructor always overwrites this initial
        /// value, and DoRegister recomputes it whenever it replaces _serverUrl. The service proxies
        /// use it as their host.
        /// </summary>
        private string _k3cloudserverUrl = "http://notify.example/K3Cloud";
        /// <summary>
        /// Stays null when the parameter load returns null; Send checks for that before any path
        /// that indexes it.
        /// </summary>
        private DynamicObject _xunTongConfig;
        /// <summary>
        /// Cached by GetPushContext and Login; once it is set, neither of them calls the remote
        /// services again.
        /// </summary>
        private Context _pushContext;

        public PushNotificationServer(Context ctx) : base(ctx)
        {
            var sysService = ServiceHelper.GetService<Kingdee.BOS.Contracts.ISystemParameterService>();
            // FPushUrl, FPushNotification, FEID and FSecret are all read from this object later.
            _xunTongConfig = sysService.Load(ctx, 0, 0, "BOS_XunTongConfig", 0, true);
            
            if (_xunTongConfig != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(_xunTongConfig["FPushUrl"]))
            {
                _serverUrl = _xunTongConfig["FPushUrl"].ToString().Trim();
                // Appends '/' when the last character is not one. For example, "abc" gives
                // LastIndexOf -1 < 2, so it becomes "abc/", while a value already ending in '/' is
                // kept. The value was trimmed first, so trailing spaces cannot hide the slash.
                if (_serverUrl.LastIndexOf('/') < _serverUrl.Length - 1)
                {
                    _serverUrl += "/";
                }
            }
            // Runs even when FPushUrl is missing, in which case the K3Cloud URL rests on the
            // default _serverUrl.
            _k3cloudserverUrl = _serverUrl + "K3Cloud/";
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="messages"></param>
        internal void Send(PushMessage[] messages)
        {
            Logger.Info("mobilepush", "Send");
            // Pushing is off when the config is missing or FPushNotification converts to false;
            // then no token is requested and nothing is sent.
            if (_xunTongConfig == null || !Convert.ToBoolean(_xunTongConfig["FPushNotification"]))
            {
                Logger.Info("mobilepush", "FPushNotification is null.");
                return;
            }
            try
            {
                // Any failure in getting the token, building the JSON or posting ends here. It is
                // logged and not rethrown, so callers never see push errors. A failure on one
                // message also skips every message after it.
                DoSend(messages);
            }
            catch (Exception e)
            {
                Logger.Error("mobile_push_send", e.Message, e);
            }
        }

        /// <summary>
        /// 真正执行消息推送
        /// </summary>
        /// <param name="messages"></param>
        private void DoSend(PushMessage[] messages)
        {
            // An empty token means GetToken failed or the server answered with an empty body; in
            // that case no message is posted.
            var token = GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                Logger.Info("OAuth", ResManager.LoadKDString("token获取失败", "0021177000002875", SubSystemType.MOB));
                return;
            }
            // Endpoint path appended to the base URL, which already ends with '/'.
            var pushSendHandleUrl = _serverUrl + "K3CloudPushServer/Push/Send";
            // Each message is posted on its own, as the JSON of that one message.
            foreach (var message in messages)
            {
                DoPush(pushSendHandleUrl, token, GetMsgJson(new[] { message }));
            }
        }

        /// <summary>
        /// 获取消息实体的JSON字符串
        /// </summary>
        /// <param name="messages"></param>
        /// <returns></returns>
        private string GetMsgJson(PushMessage[] messages)
        {
            // With no messages the JSON is an empty string.
            if (messages == null || messages.Length == 0)
            {
                return "";
            }
            // Only the first message is serialised; DoSend passes one message at a time. Each value
            // is escaped as a JSON string.
            var json = "{";
            json += string.Format("\"payload\":\"{0}\",", HttpUtility.JavaScriptStringEncode(messages[0].Payload));
            json += string.Format("\"title\":\"{0}\",", HttpUtility.JavaScriptStringEncode(messages[0].Title));
            json += string.Format("\"description\":\"{0}\",", HttpUtility.JavaScriptStringEncode(messages[0].Description));
            json += string.Format("\"appid\":\"{0}\",", HttpUtility.JavaScriptStringEncode(messages[0].AppId));

            string receiver = "";
            // Looked up on each call; it is "" when FEID is missing.
            string enterPriceId = GetEnterPriceId();

            if (messages[0].UserNames != null && messages[0].UserNames.Length > 0)
            {
                // Each user name gets "@" plus the enterprise id, and the results are joined with
                // commas. For example, names ["a","b"] with id "E" give "a@E,b@E". With no user
                // names the receiver stays an empty string.
                receiver = string.Join("@" + enterPriceId + ",", messages[0].UserNames) + "@" + enterPriceId;
            }
            // Receiver is the last property, so it carries no trailing comma before the closing
            // brace.
            json += string.Format("\"receiver\":\"{0}\"", HttpUtility.JavaScriptStringEncode(receiver)) + "}";
            return json;
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="url"></param>
        /// <param name="token"></param>
        /// <param name="msgJson"></param>
        /// <returns></returns>
        public static void DoPush(string url, string token, string msgJson)
        {
            using (var client = new HttpClient())
            {
                // The server receives two form fields: token, and msgJson holding the JSON text.
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        {"token", token},
                        {"msgJson", msgJson}
                    });
                // The response is checked in a continuation, which is waited for before the client
                // is disposed when the using block ends.
                using (var request = client.PostAsync(url, content))
                {
                    request.ContinueWith(requestTask =>
                    {
                        HttpResponseMessage response = requestTask.Result;
                        // A non-success status throws inside the continuation. Wait rethrows it
                        // wrapped in an AggregateException, and when called from DoSend it ends in
                        // Send's catch.
                        response.EnsureSuccessStatusCode();
                    }).Wait();
                }
            }
        }

        /// <summary>
        /// 开始推送
        /// </summary>
        /// <param name="messages">消息</param>
        private void BeginPush(PushMessage[] messages)
        {

            // Null or empty input is logged and returns at once.
            if (messages == null || messages.Length == 0)
            {
                Logger.Info("Push", "messages is null.");
                return;
            }
            Parallel.ForEach(messages, msg =>
            {
                return;
            });
        }

        /// <summary>
        /// 获取OAuth服务器Token
        /// </summary>
        /// <returns></returns>
        private string GetToken()
        {
            string retToken = "";
            try
            {
                // Both values are read with ToString, so a missing FEID or FSecret throws here;
                // the catch below then yields an empty token.
                var enterPriceId = _xunTongConfig["FEID"].ToString();
                var secret = _xunTongConfig["FSecret"].ToString();
                // HTTP Basic credentials: the Base64 of the ASCII bytes of "FEID:FSecret".
                var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(enterPriceId + ":" + secret));
                // Client-credentials grant, sent as a form body.
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        {"grant_type", "client_credentials"}
                    });
                var url = _serverUrl + "K3CloudOAuthServer/OAuth/Token";
                using (var request = new HttpClient())
                {
                    request.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authorization);

                    using (var response = request.PostAsync(url, content))
                    {
                        var result = response.Result.Content.ReadAsStringAsync();
                        // The response body text is used as the token just as it arrives.
                        retToken = result.Result;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, and the caller receives "".
                Logger.Error("OAuth", "GetToken", e);
            }
            return retToken;
        }

        /// <summary>
        /// 获取企业Id
        /// </summary>
        /// <returns></returns>
        private string GetEnterPriceId()
        {
            // Returns "" when the config or FEID is missing; GetMsgJson then puts that empty id
            // after each "@".
            if (_xunTongConfig != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(_xunTongConfig["FEID"]))
            {
                return _xunTongConfig["FEID"].ToString();
            }
            return "";
        }

        /// <summary>
        /// 企业Id注册到统一推送平台
        /// </summary>
        /// <param name="dataObject"></param>
        internal void RegisterEnterPrice(DynamicObject dataObject)
        {
            try
            {
                DoRegister(dataObject);
            }
            catch (Exception e)
            {
                Logger.Error("mobile_push_register", e.Message, e);
                // Any failure from DoRegister becomes a business exception with a localised
                // message; the original exception is only logged.
                throw new KDBusinessException("push", ResManager.LoadKDString("消息推送企业注册失败，请检查配置是否正确。", "0021177000002876", SubSystemType.MOB));
            }
        }

        private void DoRegister(DynamicObject dataObject)
        {
            // A non-blank FPushUrl in the passed object replaces the URLs for this instance and
            // for later calls; otherwise the constructor's URLs stay.
            if (dataObject != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(dataObject["FPushUrl"]))
            {
                // Like the constructor, this path adds the trailing slash that the URL may lack.
                _serverUrl = dataObject["FPushUrl"].ToString();
                if (_serverUrl.LastIndexOf('/') < _serverUrl.Length - 1)
                {
                    _serverUrl += "/";
                }
                // Recomputed here because GetPushContext and the proxies below take their host
                // from it.
                _k3cloudserverUrl = _serverUrl + "K3Cloud/";
            }
            else
            {
                Logger.Info("DoRegister", "_serverUrl is null.");
            }
            // Must run after the URL update so the account and data-center proxies reach the new
            // host. It throws when the host lists no data centers.
            GetPushContext();
            if (_pushContext == null)
            {
                return;
            }
            var metaDataService = new Kingdee.BOS.ServiceFacade.KDServiceClient.Metadata.MetadataServiceV9Proxy();
            metaDataService.HostURL = _k3cloudserverUrl;
            // Register-form metadata is loaded from the remote host; its BusinessInfo gives the
            // entity type used to load or create the record.
            var businessInfo = ((Kingdee.BOS.Core.Metadata.FormMetadata)metaDataService.Load("MOB_MSG_Register", true)).BusinessInfo;
            var rdata = ToRegisterData(businessInfo, dataObject);
            var dservice = new Kingdee.BOS.ServiceFacade.KDServiceClient.BusinessData.NewBusinessDataServiceProxy();
            dservice.HostURL = _k3cloudserverUrl;
            // The record is saved remotely. The secret in the saved result is then copied back
            // into the caller's object, so the caller sees the value the server kept.
            var saveResult = dservice.Save("MOB_MSG_Register", rdata);
            dataObject["FSecret"] = saveResult["FSecret"];
        }

        /// <summary>
        /// 模型转注册实体对象
        /// </summary>
        /// <param name="businessInfo"></param>
        /// <param name="dataObject"></param>
        /// <returns></returns>
        private DynamicObject ToRegisterData(Kingdee.BOS.Core.Metadata.BusinessInfo businessInfo, DynamicObject dataObject)
        {
            // FEID doubles as the record Id. A null FEID throws here, and RegisterEnterPrice turns
            // that into its business exception.
            var id = dataObject["FEID"].ToString();
            var rdata = LoadRegisterData(businessInfo, id);
            if (rdata == null)
            {
                // With no stored record, a new one is created with Id set to FEID and FBillStatus
                // "A"; an existing record keeps its status.
                rdata = new DynamicObject(businessInfo.GetDynamicObjectType());
                rdata["Id"] = id;
                rdata["FBillStatus"] = "A";
            }
            // These fields are overwritten on both new and existing records.
            rdata["Name"] = dataObject["FEName"];
            rdata["FContacts"] = dataObject["FContacts"];
            rdata["FMobileNumber"] = dataObject["FMobileNumber"];
            rdata["FEmail"] = dataObject["FEmail"];
            rdata["FSecret"] = dataObject["FSecret"];
            return rdata;
        }

        /// <summary>
        /// 加载注册数据对象
        /// </summary>
        /// <param name="businessInfo"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private DynamicObject LoadRegisterData(Kingdee.BOS.Core.Metadata.BusinessInfo businessInfo, string id)
        {
            var dService = new Kingdee.BOS.ServiceFacade.KDServiceClient.BusinessData.NewBusinessDataServiceProxy();
            dService.HostURL = _k3cloudserverUrl;
            var ret = dService.Load(new object[] { id }, businessInfo.GetDynamicObjectType());
            // Returns the first loaded object, or null when the load returns nothing.
            return ret != null && ret.Length > 0 ? ret[0] : null;
        }

        /// <summary>
        /// 获取连接上下文
        /// </summary>
        private void GetPushContext()
        {
            // Only a call made while the context is null contacts the server; later calls reuse
            // the cached value.
            if (_pushContext == null)
            {
                var accountClient = new Kingdee.BOS.ServiceFacade.KDServiceClient.Account.AccountClientProxy();
                accountClient.HostURL = _k3cloudserverUrl;
                var dataCenterList = accountClient.GetDataCenterList();
                if (dataCenterList.Count == 0)
                {
                    // An empty data-center list throws, and this surfaces through DoRegister as
                    // the registration failure.
                    throw new NullReferenceException(string.Format("DataCenter is null."));
                }
                // Uses the first data center listed.
                var id = dataCenterList.First().Id;
                var dcService = new Kingdee.BOS.ServiceFacade.KDServiceClient.DataCenterServiceProxy();
                dcService.HostURL = _k3cloudserverUrl;
                _pushContext = dcService.GetDataCenterContextByID(id);
            }
        }

        /// <summary>
        /// 登录授权
        /// </summary>
        private void Login()
        {
            // Same data-center lookup as GetPushContext, but here the context comes from
            // validating a user.
            if (_pushContext == null)
            {
                var accountClient = new Kingdee.BOS.ServiceFacade.KDServiceClient.Account.AccountClientProxy();
                accountClient.HostURL = _k3cloudserverUrl;
                var dataCenterList = accountClient.GetDataCenterList();
                if (dataCenterList.Count == 0)
                {
                    throw new NullReferenceException(string.Format("DataCenter is null."));
                }
                var id = dataCenterList.First().Id;
                var loginInfo = new Kingdee.BOS.Authentication.LoginInfo()
                {
                    AcctID = id,
                    AuthenticateType = Kingdee.BOS.Authentication.AuthenticationType.OP,
                    Password = System.Configuration.ConfigurationManager.AppSettings["MobilePushPassword"],
                    Username = System.Configuration.ConfigurationManager.AppSettings["MobilePushUserName"],
                    Lcid = 2052,
                    LoginType = Kingdee.BOS.Authentication.LoginType.CTX
                };
                var userService = new Kingdee.BOS.ServiceFacade.KDServiceClient.User.UserServiceProxy();
                userService.HostURL = _k3cloudserverUrl;
                var result = userService.ValidateUser(null, loginInfo);
                // On success the returned context is cached. Otherwise the message and stack trace
                // are logged and _pushContext stays null, so the next call tries again.
                if (result.LoginResultType == Kingdee.BOS.Authentication.LoginResultType.Success)
                {
                    _pushContext = result.Context;
                }
                else
                {
                    Logger.Error("mobile_push", result.Message + "\r\n" + result.ErrorStackTrace, null);
                }
            }
        }
    }
}
