using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.App.Core.MainConsole;

namespace Example
{
    /// <summary>Mobile configuration, the console's common functions and the user's core console.</summary>
    internal static class ConsoleJobs
    {
        public static void Run(Context ctx)
        {
            // Configuration: host without a trailing slash, WeChat left to the default agent, DingTalk and
            // other platforms set, resend limit 3 days, logs kept 60 days.
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_XUNTONGCONFIG (FID, FCLOUDSERVICEHOST, FDBID, FSELSENDDDMSG, FSELSENDOOMSG, FLIGHTAPPMSGRESENDTIMELIMIT, FLIGHTAPPMSGLOGRETENTIONDAYS) VALUES (1, 'http://localhost/cloud', @Db, '1', '0', 3, 60)",
                new SqlParam("@Db", KDDbType.String, ctx.DBId));
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_QYWXAGENT (FID, FISDEFAULT) VALUES (1, '1')");
            // Console: customers and sales orders need the View permission (the user holds it for customers only),
            // notices need none; one pad entry, one disabled entry. The user has customers among the common functions.
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_MOBILEFUNCGROUP VALUES ('PHONE', '0'), ('PAD', '1')");
            DBUtils.Execute(ctx, @"INSERT INTO T_BAS_MOBILECONSOLE (FID, FOBJECTID, FPERMISSIONITEMID, FFUNCGROUPID, FSTATUS) VALUES
                ('F1', 'BD_Customer', 'View', 'PHONE', '1'), ('F2', 'SAL_SaleOrder', 'View', 'PHONE', '1'), ('F3', 'MOB_Notice', NULL, 'PHONE', '1'),
                ('F4', 'BD_Customer', 'View', 'PAD', '1'), ('F5', 'MOB_Notice', NULL, 'PHONE', '0')");
            DBUtils.Execute(ctx, @"INSERT INTO T_BAS_MOBILECONSOLE_L (FID, FLOCALEID, FNAME) VALUES ('F1', 2052, 'Customers'), ('F2', 2052, 'Sales orders'),
                ('F3', 2052, 'Notices'), ('F4', 2052, 'Customers (pad)'), ('F5', 2052, 'Old notices')");
            DBUtils.Execute(ctx, "INSERT INTO T_SEC_USERPERMISSION VALUES (@User, 1, 'BD_Customer', 'View')", new SqlParam("@User", KDDbType.Int64, ctx.UserId));
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_MOBILEUSERFUNCTION (FID, FFUNCTIONID, FUSERID) VALUES (1, 'F1', @User)", new SqlParam("@User", KDDbType.Int64, ctx.UserId));
            // Core consoles: one for this user on phones, one for all users on pads.
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_MOBUSERCONSOLE (FUSERID, FCHECKALLUSER, FRELEASETYPE, FOBJECTTYPEID) VALUES (@User, '0', '0', 'MOB_SalesConsole'), (0, '1', '1', 'MOB_PadConsole')",
                new SqlParam("@User", KDDbType.Int64, ctx.UserId));

            var service = new MobileService();
            Func<List<UserCommonFunction>, object> names = list => list.Select(f => $"{f.FunctionId} {f.FunctionName}{(f.IsAdd ? " (added)" : "")}");
            Program.Print("GetMobileConfig", service.GetMobileConfig(ctx));
            Program.Print("GetUserCommonFunction", names(service.GetUserCommonFunction(ctx)));
            Program.Print("GetUserCommonFunctionForPad", names(service.GetUserCommonFunctionForPad(ctx)));
            Program.Print("GetAllowObjectPermissionActions(phone)", service.GetAllowObjectPermissionActions(ctx, false).Select(a => a.Id + " " + a.InvName));

            // Replace customers by notices among the common functions, then delete notices.
            service.SaveUserCommonFunctions(ctx, new[]
            {
                new UserCommonFunction { Id = 1, FunctionId = "F1", IsAdd = false },
                new UserCommonFunction { FunctionId = "F3", IsAdd = true }
            });
            Program.Print("SaveUserCommonFunctions(-F1, +F3)", names(service.GetUserCommonFunction(ctx)));
            service.DeleteUserCommonFunction(ctx, "F3");
            Program.Print("DeleteUserCommonFunction(F3)", names(service.GetUserCommonFunction(ctx)));

            Program.Print("GetMobileUserCoreConsole(phone)", service.GetMobileUserCoreConsole(ctx));
            Program.Print("GetMobileUserCoreConsole(Pad role)", service.GetMobileUserCoreConsole(new Context { DBId = ctx.DBId, UserId = ctx.UserId, EntryRole = "Pad" }));
        }
    }
}
