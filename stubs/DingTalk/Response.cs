// Stand-in replacement for the DingTalk SDK: response types.
using System.Collections.Generic;

namespace DingTalk.Api.Response
{
    public class OapiGettokenResponse : DingTalkResponse
    {
        public string AccessToken { get; set; }

        /// <summary>Seconds the token stays valid.</summary>
        public long ExpiresIn { get; set; }
    }

    public class OapiMessageCorpconversationAsyncsendV2Response : DingTalkResponse
    {
        public long TaskId { get; set; }
    }

    public class OapiMessageCorpconversationGetsendprogressResponse : DingTalkResponse
    {
        public AsyncSendProgressDomain Progress { get; set; }

        public class AsyncSendProgressDomain
        {
            public long ProgressInPercent { get; set; }

            /// <summary>0 waiting, 1 sending, 2 done.</summary>
            public long Status { get; set; }
        }
    }

    public class OapiMessageCorpconversationGetsendresultResponse : DingTalkResponse
    {
        public AsyncSendResultDomain SendResult { get; set; }

        public class AsyncSendResultDomain
        {
            public List<string> ReadUserIdList { get; set; }

            public List<string> UnreadUserIdList { get; set; }

            public List<string> InvalidUserIdList { get; set; }

            public List<string> FailedUserIdList { get; set; }

            public List<string> RecalledUserIdList { get; set; }
        }
    }

    public class OapiMessageCorpconversationRecallResponse : DingTalkResponse
    {
    }
}
