/*
 * Wraps the platform Logger: DebugLog writes at info level only while the instance's IsDebug is
 * true, and the static Error passes category, message and exception straight to Logger.Error.
 */
using System;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.Mobile.Common
{
    /// <summary>
    /// 移动日志
    /// </summary>
    public class MobileLogs
    {
        /// <summary>
        /// 为真时才写调试日志
        /// </summary>
        public bool IsDebug { get; set; }

        public void DebugLog(string category, string message)
        {
            if (IsDebug)
            {
                Logger.Info(category, message);
            }
        }

        public static void Error(string category, string message, Exception ex)
        {
            Logger.Error(category, message, ex);
        }
    }
}
