/*
 * Holds one user's sign-in: location as decimal coordinates, address text and time.
 */
using System;

namespace Kingdee.BOS.Mobile.BusinessEntity.DataEntity
{
    /// <summary>
    /// 签到信息
    /// </summary>
    public class SignInInfo
    {
        public long UserId { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public string Address { get; set; }
        public DateTime SignInTime { get; set; }
    }
}
