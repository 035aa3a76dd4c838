// Stand-in replacement for the DingTalk SDK: request types.
using DingTalk.Api.Response;

namespace DingTalk.Api.Request
{
    public class OapiGettokenRequest : IDingTalkRequest<OapiGettokenResponse>
    {
        public string Appkey { get; set; }

        public string Appsecret { get; set; }

        public string GetApiName() { return "/gettoken"; }
    }

    public class OapiMessageCorpconversationAsyncsendV2Request : IDingTalkRequest<OapiMessageCorpconversationAsyncsendV2Response>
    {
        public long AgentId { get; set; }

        /// <summary>Recipient user ids separated by commas.</summary>
        public string UseridList { get; set; }

        public bool ToAllUser { get; set; }

        public MsgDomain Msg_ { get; set; }

        public string GetApiName() { return "/topapi/message/corpconversation/asyncsend_v2"; }

        public class MsgDomain
        {
            public string Msgtype { get; set; }

            public LinkDomain Link { get; set; }
        }

        public class LinkDomain
        {
            public string Title { get; set; }

            public string Text { get; set; }

            public string MessageUrl { get; set; }

            public string PicUrl { get; set; }
        }
    }

    public class OapiMessageCorpconversationGetsendprogressRequest : IDingTalkRequest<OapiMessageCorpconversationGetsendprogressResponse>
    {
        public long AgentId { get; set; }

        public long TaskId { get; set; }

        public string GetApiName() { return "/topapi/message/corpconversation/getsendprogress"; }
    }

    public class OapiMessageCorpconversationGetsendresultRequest : IDingTalkRequest<OapiMessageCorpconversationGetsendresultResponse>
    {
        public long AgentId { get; set; }

        public long TaskId { get; set; }

        public string GetApiName() { return "/topapi/message/corpconversation/getsendresult"; }
    }

    public class OapiMessageCorpconversationRecallRequest : IDingTalkRequest<OapiMessageCorpconversationRecallResponse>
    {
        public long AgentId { get; set; }

        public long MsgTaskId { get; set; }

        public string GetApiName() { return "/topapi/message/corpconversation/recall"; }
    }
}
