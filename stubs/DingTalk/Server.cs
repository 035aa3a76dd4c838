// Stand-in replacement for the DingTalk SDK: the open API server's work, done in process on static state.
using System;
using System.Collections.Generic;
using System.Linq;
using DingTalk.Api.Request;
using DingTalk.Api.Response;

namespace DingTalk.Api
{
    internal static class DingTalkServer
    {
        internal const long ErrNotFound = 404;
        internal const long ErrCredentials = 40089;
        internal const long ErrToken = 40014;
        internal const long ErrArgument = 40035;
        internal const long ErrTask = 40066;
        internal const long TokenLifetimeSeconds = 7200;

        private class Token { public string AppKey; public DateTime ExpiresAt; }

        private class SendTask { public string AppKey; public long AgentId; public List<string> Recipients; public bool Recalled; }

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Token> Tokens = new Dictionary<string, Token>();
        private static readonly Dictionary<long, SendTask> Tasks = new Dictionary<long, SendTask>();
        private static long lastTaskId;

        internal static T Error<T>(long code, string message) where T : DingTalkResponse, new()
        {
            return new T { Errcode = code, Errmsg = message };
        }

        private static T Ok<T>(T response) where T : DingTalkResponse
        {
            response.Errmsg = "ok";
            return response;
        }

        internal static OapiGettokenResponse GetToken(OapiGettokenRequest request)
        {
            // Any non-empty key and secret pair gets a token here, whereas the real gettoken
            // checks them against a registered app.
            if (string.IsNullOrWhiteSpace(request.Appkey) || string.IsNullOrWhiteSpace(request.Appsecret))
            {
                return Error<OapiGettokenResponse>(ErrCredentials, "appkey or appsecret is empty");
            }

            var token = Guid.NewGuid().ToString("N");
            lock (Sync)
            {
                Tokens[token] = new Token { AppKey = request.Appkey, ExpiresAt = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds) };
            }

            return Ok(new OapiGettokenResponse { AccessToken = token, ExpiresIn = TokenLifetimeSeconds });
        }

        internal static bool CheckToken(string session, out string appKey)
        {
            appKey = null;
            Token token;
            lock (Sync)
            {
                if (session == null || !Tokens.TryGetValue(session, out token))
                {
                    return false;
                }

                if (token.ExpiresAt <= DateTime.UtcNow)
                {
                    Tokens.Remove(session);
                    return false;
                }
            }

            appKey = token.AppKey;
            return true;
        }

        internal static OapiMessageCorpconversationAsyncsendV2Response AsyncSend(string appKey, OapiMessageCorpconversationAsyncsendV2Request request)
        {
            // Any non-empty id counts as a recipient, because nothing checks that the user exists,
            // so InvalidUserIdList and FailedUserIdList always come back empty. Duplicates and
            // blanks are dropped: " a, b,,a" becomes [a, b].
            var recipients = (request.UseridList ?? string.Empty).Split(',')
                .Select(id => id.Trim()).Where(id => id.Length > 0).Distinct().ToList();
            if (request.AgentId <= 0 || request.Msg_ == null || string.IsNullOrWhiteSpace(request.Msg_.Msgtype))
            {
                return Error<OapiMessageCorpconversationAsyncsendV2Response>(ErrArgument, "agent_id or msg is missing");
            }

            if (recipients.Count == 0 && !request.ToAllUser)
            {
                return Error<OapiMessageCorpconversationAsyncsendV2Response>(ErrArgument, "no recipients");
            }

            lock (Sync)
            {
                // Task ids count up from 1, and tasks and tokens live only in this process's
                // static memory, so both are lost when it ends.
                var taskId = ++lastTaskId;
                Tasks[taskId] = new SendTask { AppKey = appKey, AgentId = request.AgentId, Recipients = recipients };
                return Ok(new OapiMessageCorpconversationAsyncsendV2Response { TaskId = taskId });
            }
        }

        /// <summary>A task is known only to the app (token) and agent that sent it.</summary>
        private static SendTask FindTask(string appKey, long agentId, long taskId)
        {
            SendTask task;
            return Tasks.TryGetValue(taskId, out task) && task.AppKey == appKey && task.AgentId == agentId ? task : null;
        }

        internal static OapiMessageCorpconversationGetsendprogressResponse GetSendProgress(string appKey, OapiMessageCorpconversationGetsendprogressRequest request)
        {
            lock (Sync)
            {
                if (FindTask(appKey, request.AgentId, request.TaskId) == null)
                {
                    return Error<OapiMessageCorpconversationGetsendprogressResponse>(ErrTask, "task " + request.TaskId + " not found");
                }
            }

            // Every known task reports 100 percent and status 2 at once, unlike the service, where
            // an async send advances over time.
            var progress = new OapiMessageCorpconversationGetsendprogressResponse.AsyncSendProgressDomain { ProgressInPercent = 100, Status = 2 };
            return Ok(new OapiMessageCorpconversationGetsendprogressResponse { Progress = progress });
        }

        internal static OapiMessageCorpconversationGetsendresultResponse GetSendResult(string appKey, OapiMessageCorpconversationGetsendresultRequest request)
        {
            List<string> recipients;
            bool recalled;
            lock (Sync)
            {
                var task = FindTask(appKey, request.AgentId, request.TaskId);
                if (task == null)
                {
                    return Error<OapiMessageCorpconversationGetsendresultResponse>(ErrTask, "task " + request.TaskId + " not found");
                }

                recipients = new List<string>(task.Recipients);
                recalled = task.Recalled;
            }

            // Nobody reads in process: every recipient is unread until the task is recalled.
            var result = new OapiMessageCorpconversationGetsendresultResponse.AsyncSendResultDomain
            {
                ReadUserIdList = new List<string>(),
                UnreadUserIdList = recalled ? new List<string>() : recipients,
                InvalidUserIdList = new List<string>(),
                FailedUserIdList = new List<string>(),
                RecalledUserIdList = recalled ? recipients : new List<string>(),
            };
            return Ok(new OapiMessageCorpconversationGetsendresultResponse { SendResult = result });
        }

        internal static OapiMessageCorpconversationRecallResponse Recall(string appKey, OapiMessageCorpconversationRecallRequest request)
        {
            lock (Sync)
            {
                var task = FindTask(appKey, request.AgentId, request.MsgTaskId);
                if (task == null)
                {
                    return Error<OapiMessageCorpconversationRecallResponse>(ErrTask, "task " + request.MsgTaskId + " not found");
                }

                if (task.Recalled)
                {
                    return Error<OapiMessageCorpconversationRecallResponse>(ErrTask, "task " + request.MsgTaskId + " is already recalled");
                }

                task.Recalled = true;
            }

            return Ok(new OapiMessageCorpconversationRecallResponse());
        }
    }
}
