/*
 * Accepts a mobile message meant for another platform, writes it as JSON to a debug log and
 * returns a fixed response.
 */
using Kingdee.BOS.Mobile.Contract;
using Kingdee.BOS.Mobile.DataEnties;
using Kingdee.BOS.Mobile.Common;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.Mobile.App.Core
{
    /// <summary>
    /// 其它平台消息服务。
    /// 提供给其它平台调用。
    /// </summary>
    public class OtherPlatformMessage : IOtherPlatformMessage
    {
        public MobileResponse Send(Context ctx, MobileMessage message)
        {
            string billID = string.Empty;
            string messageType = string.Empty;
            string messageSubType = string.Empty;
            string AppURL = string.Empty;
            string AcctID = string.Empty;
            string LCID = string.Empty;
            string FormID_WF = "MOB_DistributionWFBill";
            string _FormType_WF = "mobile";
            string messagelogid = string.Empty;
            if (messageType == "wf")
            {

                string.Format("{0}/xmobile/cloud.html?entryrole=oo&acctid={1}&lcid={2}&sign={3}&formid={4}&formtype={5}&pkid={6}", AppURL, AcctID, LCID, "", FormID_WF, _FormType_WF, billID);
            }
            else if (messageType == "wf common message")
            {
                //审批(有除抄送、审批人、关注人、催办的其他待办)
                if (messageSubType == "assign")
                {
                    string.Format("{0}/xmobile/cloud.html?entryrole=oo&acctid={1}&lcid={2}&sign={3}&formid={4}&formtype={5}&pkid={6}", AppURL, AcctID, LCID, "", FormID_WF, _FormType_WF, billID);
                }
                //查看（抄送待办/已阅）
                else if (messageSubType == "passround")
                {
                    string.Format("{0}/xmobile/cloud.html?entryrole=oo&acctid={1}&lcid={2}&sign={3}&formid={4}&formtype={5}&pkid={6}&custparam={7}", AppURL, AcctID, LCID, "", FormID_WF, _FormType_WF, billID, "PassRoundMessageId@" + messagelogid);
                }
                //进度预览（关注人待办/已阅）
                else if (messageSubType == "procinst")
                {
                    string.Format("{0}/xmobile/cloud.html?entryrole=oo&acctid={1}&lcid={2}&sign={3}&formid={4}&formtype={5}&pkid={6}&custparam={7}", AppURL, AcctID, LCID, "", FormID_WF, _FormType_WF, billID, "pkType@" + "InstId;" + "formType@" + "msg");
                }
            }
            // A fresh MobileLogs with IsDebug set to true writes the whole message, serialized as
            // JSON, under the "MobileBOS" category.
            new MobileLogs() { IsDebug = true }.DebugLog("MobileBOS", "OtherPlatformMessage.Send : " + KDObjectConverter.SerializeObject(message));

            // No platform call is made here; every message that reaches this line gets Errcode 0
            // with the text "Test".
            return new MobileResponse() { Errcode = 0, Errmsg = "Test" };

        }
    }
}
