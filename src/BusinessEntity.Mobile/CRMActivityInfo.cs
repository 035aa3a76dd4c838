/*
 * Holds the fields of a CRM activity for saving; it has no logic.
 */
using System;

namespace Kingdee.BOS.BusinessEntity.Mobile
{
    /// <summary>
    /// CRM活动
    /// </summary>
    public class CRMActivityInfo
    {
        /// <summary>
        /// 0 为新增
        /// </summary>
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 基础资料：已加载的对象或其Id
        /// </summary>
        public object ActivityType { get; set; }
        public object ActivityImportantLevel { get; set; }
        /// <summary>
        /// For example a plain id such as 7.
        /// </summary>
        public object ActivityCustomer { get; set; }
        public string ActivityStatus { get; set; }
        public DateTime ActivityStartTime { get; set; }
        public DateTime ActivityEndTime { get; set; }
        public bool IsAlertFlat { get; set; }
        public int PreDays { get; set; }
        public string PreType { get; set; }
    }
}
