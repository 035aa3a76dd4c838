/*
 * Checks that the message resend schedule identified by a fixed type id exists and can start, and
 * reports the answer as the item's result.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.Mobile.App.Core.Tools;
using Kingdee.BOS.Orm.DataEntity;
using System;

namespace Kingdee.BOS.Mobile.App.Core.Tools.CheckItems
{
    public class YunZhiJiaMsgReSendScheduleCheck : AbstractCheckItem
    {
        private const string MSG_RESEND_ID = "5960ab56a84b83";

        protected override void DoCheck()
        {
            base.DoCheck();
            _result = GetScheduleCouldStart(MSG_RESEND_ID);
        }

        /// <summary>
        /// Returns true only for a schedule that exists and whose status is Enable or Abort; a
        /// missing schedule, any other status, or an exception gives false. It reads _context,
        /// which only Check sets, so a direct call made before Check passes a null context.
        /// </summary>
        public bool GetScheduleCouldStart(string scheduleId)
        {
            bool result = false;
            try
            {
                Schedule schedule = ServiceHelper.GetService<IScheduleBusinessService>().GetScheduleByTypeId(_context, scheduleId);
                if (schedule == null)
                {
                    Logger.Info("BAS", string.Format("schedule id = {0} is not exist", scheduleId));
                    result = false;
                }
                else
                {
                    if (schedule.Status == ScheduleStatus.Enable || schedule.Status == ScheduleStatus.Abort)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("BAS", "YunZhiJiaMsgReSendScheduleCheck.GetScheduleCouldStart", ex);
                result = false;
            }
            return result;
        }
    }
}
