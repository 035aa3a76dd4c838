/*
 * Runs the mobile configuration check twice on seeded data. Run completes or creates the saved
 * configuration object, inserts user, user map, mobile form, public account and schedule rows,
 * writes a key file under App_Data and sets a fake web request rooted at the base directory. Check
 * builds one check object per check class, adds its item classes as entry rows, passes it to
 * ToolsService.ConfigCheck and prints each returned FResult. Configure saves again between the two
 * checks, so the second check sees a changed configuration and an unseeded number and bill type.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Orm.DataEntity;

namespace Example
{
    /// <summary>The configuration check, run inside the request the web server would set up.</summary>
    internal static class CheckJobs
    {
        /// <summary>
        /// Type names are built as this prefix plus a relative name plus ",
        /// Kingdee.BOS.Mobile.App.Core", which gives an assembly-qualified name. Its Length is also
        /// used when printing to cut the prefix off again.
        /// </summary>
        private const string Tools = "Kingdee.BOS.Mobile.App.Core.Tools.";

        /// <summary>
        /// Item class names relative to the CheckItems namespace, added as rows in this order;
        /// K3CloudUserMobile and MobileDataCenter also appear in WorkflowItems, so both checks run
        /// them.
        /// </summary>
        private static readonly string[] YunZhiJiaItems = { "YunZhiJiaPushEnabled", "YunZhiJiaContentType", "YunZhiJiaServerURL", "YunZhiJiaServerURLPost",
            "MCloudServerURLPost", "K3CloudServerURL", "CheckMID", "CheckMIDKey", "YunZhiJiaUserMap", "K3CloudUserMobile", "YunZhiJiaMsgReSendScheduleCheck", "MobileDataCenter" };

        private static readonly string[] WorkflowItems = { "WorkflowPubAccount", "WorkflowMoblieForm", "WorkflowMoblieFormEnabled", "K3CloudUserMobile", "MobileDataCenter" };

        public static void Run(Context ctx)
        {
            // The demo configuration: the row other parts of the example may have put in is completed, else a new one is saved.
            var config = ServiceHelper.GetService<ISystemParameterService>().Load(ctx, 0, 0, "BOS_XunTongConfig", 0, true)
                ?? ServiceHelper.GetService<IMetaDataService>().Load(ctx, "BOS_XunTongConfig").BusinessInfo.NewObject();
            // Convert.ToString turns null into an empty string, so both a missing and an empty
            // FEID fall back to the default, while any other value is kept.
            config["FEID"] = Convert.ToString(config["FEID"]) == "" ? "10109" : config["FEID"];
            // The ?? operator replaces only null; an empty host string stays as it is.
            config["FCloudServiceHost"] = config["FCloudServiceHost"] ?? "http://localhost/k3cloud/";
            // The first save: push switch on, a JSON content type and an https server URL.
            Configure(ctx, config, true, "application/json", "https://kingdee.yunzhijia.com/pubacc/pubsend");
            // The phone number here and in the user map row is the mobile number passed to the
            // first Check call.
            DBUtils.Execute(ctx, "INSERT INTO T_SEC_USER (FUSERID, FNAME, FPHONE) VALUES (100101, 'Dave', '13800000101')");
            DBUtils.Execute(ctx, "INSERT INTO T_SEC_XTuserMap (FPHONE) VALUES ('13800000101')");
            // The bill type matches the object type of the first Check call, so that call has a
            // mobile form row and the second does not.
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_MobileFormConfig (FBILLTYPE, FFORMID, FISUSEMOBILE) VALUES ('PUR_PurchaseOrder', 'BAS_MobileFormConfig', '1')");
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_PUBLICACCOUNT (FID, FACCOUNTID, FACCOUNTKEY) VALUES (100, 'XT-100', 'key-100')");
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_SCHEDULEINFO (FSCHEDULETYPEID, FSTATUS) VALUES ('5960ab56a84b83', 1)");

            // The web server's part: the application's physical path (which the hosting sets as ".appPath" and
            // Request.PhysicalApplicationPath reads) is the example's folder, whose App_Data holds <FEID>.key.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(dir, "App_Data"));
            // The key file is named after FEID, so FEID must be settled above; for the default it
            // becomes "10109.key". Its contents are arbitrary text.
            File.WriteAllText(Path.Combine(dir, "App_Data", config["FEID"] + ".key"), "demo key");
            // Set before the request on the next line is created.
            AppDomain.CurrentDomain.SetData(".appPath", dir);
            // Virtual root "/", physical root dir, empty page and query; the response goes to a
            // StringWriter that is never read.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("/", dir, "", "", new StringWriter()));

            Check(ctx, "13800000101", "PUR_PurchaseOrder");
            // A config that fails content type, server URL and push switch, for a number and a bill type nothing is set up for.
            Configure(ctx, config, false, "text/plain", "http://localhost/pubsend");
            Check(ctx, "13900000009", "SAL_SaleOrder");
            // Cleared so the fake request does not outlive the checks on this thread.
            HttpContext.Current = null;
        }

        /// <summary>
        /// Changes the passed object in place and saves it; Run passes the same object both times,
        /// so the second save overwrites the first values.
        /// </summary>
        private static void Configure(Context ctx, DynamicObject config, bool enabled, string contentType, string serverUrl)
        {
            config["FEnabled"] = enabled;
            config["FConnectContentType"] = contentType;
            config["FConnectServerURL"] = serverUrl;
            ServiceHelper.GetService<ISaveService>().Save(ctx, new[] { config });
        }

        private static void Check(Context ctx, string mobileNo, string objectType)
        {
            // Each pair gives a check class and its item list; a fresh check object is loaded for
            // each pair, so the rows of one check never mix with the other's.
            foreach (var (checkObject, items) in new[] { ("CheckObjects.CheckYunZhiJiaConfig", YunZhiJiaItems), ("CheckObjects.CheckWorkflowConfig", WorkflowItems) })
            {
                var check = ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MOB_ConfigCheck").BusinessInfo.NewObject();
                // For example "Kingdee.BOS.Mobile.App.Core.Tools.CheckObjects.CheckWorkflowConfig,
                // Kingdee.BOS.Mobile.App.Core".
                check["FCheckClassName"] = Tools + checkObject + ", Kingdee.BOS.Mobile.App.Core";
                check["FMobileNo"] = mobileNo;
                check["FObjectType_Id"] = objectType;
                var rows = (DynamicObjectCollection)check["FCheckItems"];
                foreach (var item in items)
                {
                    // Each row is created with the collection's own DynamicObjectType, so it
                    // carries the entry's fields, FClassName among them.
                    var row = new DynamicObject(rows.DynamicObjectType);
                    row["FClassName"] = Tools + "CheckItems." + item + ", Kingdee.BOS.Mobile.App.Core";
                    rows.Add(row);
                }
                var result = new ToolsService().ConfigCheck(ctx, check);
                foreach (DynamicObject row in (DynamicObjectCollection)result["FCheckItems"])
                {
                    // Substring(13) drops "CheckObjects."; Split(',')[0] drops the assembly part,
                    // and Substring(Tools.Length + 11) drops the prefix plus "CheckItems.". For
                    // example, "Kingdee.BOS.Mobile.App.Core.Tools.CheckItems.CheckMID,
                    // Kingdee.BOS.Mobile.App.Core" prints as "CheckMID".
                    Console.WriteLine($"ConfigCheck({checkObject.Substring(13)}, {mobileNo}, {objectType}): {row["FClassName"].ToString().Split(',')[0].Substring(Tools.Length + 11)} = {row["FResult"]}");
                }
            }
        }
    }
}
