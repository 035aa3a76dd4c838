// Stand-in replacement for the DingTalk SDK: client, request/response base types.
using System;
using DingTalk.Api.Request;

namespace DingTalk.Api
{
    /// <summary>A request whose answer is a <typeparamref name="T"/>.</summary>
    public interface IDingTalkRequest<out T> where T : DingTalkResponse
    {
        /// <summary>Path of the open API this request belongs to, e.g. "/gettoken".</summary>
        string GetApiName();
    }

    /// <summary>Common part of every answer; Errcode 0 means success.</summary>
    public abstract class DingTalkResponse
    {
        public long Errcode { get; set; }

        public string Errmsg { get; set; }

        /// <summary>Alias of <see cref="Errmsg"/>.</summary>
        public string ErrMsg
        {
            get { return Errmsg; }
            set { Errmsg = value; }
        }
    }

    public interface IDingTalkClient
    {
        T Execute<T>(IDingTalkRequest<T> request) where T : DingTalkResponse, new();

        T Execute<T>(IDingTalkRequest<T> request, string session) where T : DingTalkResponse, new();
    }

    /// <summary>Client for one API url; the server's work is done in process (see DingTalkServer).</summary>
    public class DefaultDingTalkClient : IDingTalkClient
    {
        private readonly string serverUrl;

        public DefaultDingTalkClient(string serverUrl)
        {
            this.serverUrl = serverUrl;
        }

        public T Execute<T>(IDingTalkRequest<T> request) where T : DingTalkResponse, new()
        {
            return Execute(request, null);
        }

        public T Execute<T>(IDingTalkRequest<T> request, string session) where T : DingTalkResponse, new()
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            Uri uri;
            // The SDK client posts requests over HTTP to serverUrl, but this stub sends nothing.
            // The url's path must equal the request's API name, or the answer is errcode 404
            // rather than a transport failure. Only the gettoken request and the four message
            // request types below are served.
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out uri)
                || !string.Equals(uri.AbsolutePath.TrimEnd('/'), request.GetApiName(), StringComparison.OrdinalIgnoreCase))
            {
                return DingTalkServer.Error<T>(DingTalkServer.ErrNotFound, "url " + serverUrl + " does not serve " + request.GetApiName());
            }

            if (request is OapiGettokenRequest gettoken)
            {
                return (T)(DingTalkResponse)DingTalkServer.GetToken(gettoken);
            }

            string appKey;
            if (!DingTalkServer.CheckToken(session, out appKey))
            {
                return DingTalkServer.Error<T>(DingTalkServer.ErrToken, "access_token is unknown or expired");
            }

            DingTalkResponse response;
            switch (request)
            {
                case OapiMessageCorpconversationAsyncsendV2Request r: response = DingTalkServer.AsyncSend(appKey, r); break;
                case OapiMessageCorpconversationGetsendprogressRequest r: response = DingTalkServer.GetSendProgress(appKey, r); break;
                case OapiMessageCorpconversationGetsendresultRequest r: response = DingTalkServer.GetSendResult(appKey, r); break;
                case OapiMessageCorpconversationRecallRequest r: response = DingTalkServer.Recall(appKey, r); break;
                default: return DingTalkServer.Error<T>(DingTalkServer.ErrNotFound, "unsupported request " + request.GetType().Name);
            }

            return (T)response;
        }
    }
}
