/*
 * Seeds a DingTalk app and an other-platform integration, each mapping two of three users, then
 * sends one message through DingDingService and one through OtherOpenService and prints what each
 * returns along with the log rows written. The integration row stores the assembly-qualified name
 * of OtherPlatformMessage, built with typeof. The DingTalk task id is read back from the log table
 * and, with the seeded agent id, passed to the progress and result queries, so those calls depend
 * on the send having written a log row.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.DataEnties;

namespace Example
{
    /// <summary>DingTalk and other-platform messages, each with its log row.</summary>
    internal static class MessageJobs
    {
        public static void Run(Context ctx)
        {
            // A DingTalk app (cloud app 2001) and an other-platform app (cloud app 2002), each mapping Alice and Bob.
            DBUtils.Execute(ctx, "INSERT INTO T_MOB_DDCORPINFO (FCLOUDAPPID, FCORPID, FAGENTID, FAPPKEY, FAPPSECRET) VALUES (2001, 'ding-corp', '880001', 'demo-key', 'demo-secret')");
            // User 100003 gets no mapping here or in the other-platform map.
            DBUtils.Execute(ctx, "INSERT INTO T_MOB_DDUSERMAP (FCORPID, FUSERID, FOPENID) VALUES ('ding-corp', 100001, 'dd-alice'), ('ding-corp', 100002, 'dd-bob')");
            // FullName plus the assembly's simple name form an assembly-qualified type name for
            // OtherPlatformMessage.
            DBUtils.Execute(ctx, "INSERT INTO T_MOB_INTEGRATIONINFO (FCLOUDAPPID, FCORPID, FASSEMBLYNAME, FAPPID) VALUES (2002, 'oo-corp', @Asm, 'oo-app')",
                new SqlParam("@Asm", KDDbType.String, typeof(OtherPlatformMessage).FullName + ", " + typeof(OtherPlatformMessage).Assembly.GetName().Name));
            DBUtils.Execute(ctx, "INSERT INTO T_MOB_OPENUSERMAP (FCORPID, FUSERID, FOPENID) VALUES ('oo-corp', 100001, 'oo-alice'), ('oo-corp', 100002, 'oo-bob')");
            // Three ids, of which only the first two are mapped on either platform.
            var users = new List<string> { "100001", "100002", "100003" };

            var dingding = new DingDingService();
            Program.Print("GetDingDingAppInfo(2001)", dingding.GetDingDingAppInfo(ctx, 2001));
            var sent = dingding.AsyncSend(ctx, new MobileMessage
            {
                CloudAppId = 2001, Users = users, Title = "Expense claim", Text = "Please approve", MessageUrl = "http://localhost/approve", SourceType = "wf", SourceId = "P1",
            });
            Program.Print("DingDingService.AsyncSend", sent);
            // Only rows of cloud app 2001 are selected.
            var log = DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FCLOUDAPPID, FTITLE, FREMARK, FAGENTID, FTASKID, FERRCODE, FERRMSG FROM T_MOB_DDMessageLogs WHERE FCLOUDAPPID = @App",
                paramList: new SqlParam("@App", KDDbType.Int32, 2001));
            Program.Print("T_MOB_DDMessageLogs", log);
            // Takes the first log row and parses its FTASKID text as a long, so a missing row or a
            // non-numeric task id throws here.
            var taskId = long.Parse((string)log[0]["FTASKID"]);
            // "880001" is the FAGENTID seeded for cloud app 2001.
            Console.WriteLine("GetSendProgress: " + dingding.GetSendProgress(ctx, "880001", taskId));
            Console.WriteLine("GetSendResult: " + dingding.GetSendResult(ctx, "880001", taskId));

            var other = new OtherOpenService();
            Program.Print("OtherOpenService.GetAppInfo(2002)", other.GetAppInfo(ctx, 2002));
            // "oo-corp" is the corp id seeded with the open user map.
            Program.Print("OtherOpenService.GetMapOpenIds", other.GetMapOpenIds(ctx, "oo-corp", users));
            Program.Print("OtherOpenService.SendMessage", other.SendMessage(ctx, new MobileMessage
            {
                CloudAppId = 2002, Users = users, Title = "Purchase order", Text = "Please review", MessageUrl = "http://localhost/review", SourceType = "wf", SourceId = "P2", AppId = "oo-app",
            }));
            // The log row is found by the message title sent just above.
            Program.Print("T_MOB_OOMessageLogs", DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FTITLE, FREMARK, FAPPID, FERRCODE, FERRMSG FROM T_MOB_OOMessageLogs WHERE FTITLE = @Title",
                paramList: new SqlParam("@Title", KDDbType.String, "Purchase order")));
            // Calls the sender class directly, with no cloud app id or app id set.
            Program.Print("OtherPlatformMessage.Send", new OtherPlatformMessage().Send(ctx, new MobileMessage { Title = "Direct", Users = users }));
        }
    }
}
