using System;
using System.Collections.Concurrent;

using DingTalk.Api;
using DingTalk.Api.Request;
using DingTalk.Api.Response;

namespace Kingdee.BOS.Mobile.Common
{
    /// <summary>
    /// Gets DingTalk access tokens and keeps each one per app key until shortly before it expires.
    /// </summary>
    public static class DingTalkClientContainer
    {
        private const string GetTokenUrl = "https://oapi.dingtalk.com/gettoken";

        // A token is renewed this long before DingTalk's expiry, so a cached one never lapses in use.
        private static readonly TimeSpan RenewMargin = TimeSpan.FromMinutes(5);

        private static readonly ConcurrentDictionary<string, TokenEntry> Tokens = new ConcurrentDictionary<string, TokenEntry>();

        /// <summary>
        /// Returns the cached token for the app key, or a new one from DingTalk; null when DingTalk
        /// answers an error (for example an empty or wrong key or secret).
        /// </summary>
        public static string TryGetToken(string appKey, string appSecret)
        {
            var cacheKey = appKey ?? string.Empty;
            TokenEntry entry;
            if (Tokens.TryGetValue(cacheKey, out entry) && entry.AppSecret == appSecret && entry.ExpiresAt > DateTime.UtcNow)
            {
                return entry.AccessToken;
            }

            IDingTalkClient client = new DefaultDingTalkClient(GetTokenUrl);
            var request = new OapiGettokenRequest() { Appkey = appKey, Appsecret = appSecret };
            OapiGettokenResponse response = client.Execute(request);
            if (response == null || response.Errcode != 0 || string.IsNullOrWhiteSpace(response.AccessToken))
            {
                Tokens.TryRemove(cacheKey, out entry);
                return null;
            }

            var lifetime = TimeSpan.FromSeconds(response.ExpiresIn) - RenewMargin;
            Tokens[cacheKey] = new TokenEntry
            {
                AccessToken = response.AccessToken,
                AppSecret = appSecret,
                ExpiresAt = DateTime.UtcNow + (lifetime > TimeSpan.Zero ? lifetime : TimeSpan.Zero),
            };

            return response.AccessToken;
        }

        private class TokenEntry
        {
            public string AccessToken { get; set; }

            public string AppSecret { get; set; }

            public DateTime ExpiresAt { get; set; }
        }
    }
}
