/*
 * Probes a hard-coded URL with a HEAD request. It passes on a final 200 answer and fails on any
 * other status or any exception.
 */
using System.Net;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 云之家 服务器  URL访问正常
    /// </summary>
    public class YunZhiJiaServerURLPost : AbstractCheckItem
    {
        /// <summary>
        ///   是否授权访问云之家服务器
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            try
            {
                var url = "https://collab.example/pubacc";
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "HEAD";
                // Timeout of ten seconds, given in milliseconds.
                httpWebRequest.Timeout = 10000;
                // Redirects are followed, so the status tested is the one from the last response
                // in the chain, unlike MCloudServerURLPost.
                httpWebRequest.AllowAutoRedirect = true;
                var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    this._result = true;
                }
                else
                {
                    this._result = false;
                }
                httpWebResponse.Close();
            }
            catch
            {
                // Network errors, timeouts and statuses raised as exceptions all fail the check.
                this._result = false;
            }

        }
    }
}
