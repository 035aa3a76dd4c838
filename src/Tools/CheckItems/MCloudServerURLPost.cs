/*
 * Probes a hard-coded URL with a HEAD request and passes only on a direct 200 answer. Any other
 * status or any exception fails the check.
 */
using System.Net;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    /// <summary>
    /// 移动云 服务器  URL访问正常
    /// </summary>
    public class MCloudServerURLPost : AbstractCheckItem
    {
        /// <summary>
        /// 检测移动云 服务地址
        /// </summary>
        protected override void DoCheck()
        {
            base.DoCheck();
            try
            {
                var url = "http://mobile-hub.example";
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "HEAD";
                // Timeout of ten seconds, given in milliseconds.
                httpWebRequest.Timeout = 10000;
                // Redirects are not followed, so a 3xx answer arrives as the response and fails
                // the 200 test.
                httpWebRequest.AllowAutoRedirect = false;
                var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                if (httpWebResponse.StatusCode == HttpStatusCode.OK)//返回200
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
                // Timeouts, name-resolution errors and statuses that the request raises as
                // exceptions all land here.
                this._result = false;
            }

        }
    }
}
