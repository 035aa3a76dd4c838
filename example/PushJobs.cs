/*
 * Starts a PushServer, registers an enterprise through PushNotificationService with that server's
 * URL, and prints the Client row and the FSecret read from the same register object after the
 * call. It then writes the URL, enterprise id and that secret into every row of
 * T_BAS_XUNTONGCONFIG, since the update has no WHERE, and sends one push message. The update
 * therefore has to follow RegisterEnterPrice. The using block disposes the server after
 * push.Messages is printed.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.Push;
using PushPlatform;

namespace Example
{
    /// <summary>Registers an enterprise on the push platform, stores its id and secret in the mobile configuration and pushes a message.</summary>
    internal static class PushJobs
    {
        public static void Run(Context ctx)
        {
            using (var push = new PushServer(ctx))
            {
                var service = new PushNotificationService();
                var register = ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MOB_PushRegister").BusinessInfo.NewObject();
                register["FPushUrl"] = push.Url;
                register["FEID"] = "E1001";
                register["FEName"] = "Demo Trading Co.";
                register["FContacts"] = "Alice";
                register["FMobileNumber"] = "13800000000";
                register["FEmail"] = "alice@demo.test";
                service.RegisterEnterPrice(ctx, register);
                Program.Print("RegisterEnterPrice: Client row", DBUtils.ExecuteDynamicObject(ctx, "SELECT ClientIdentifier, ClientSecret, Name FROM Client"));
                Program.Print("RegisterEnterPrice: returned FSecret", register["FSecret"]);

                // The demo config row comes from ConsoleJobs.
                DBUtils.Execute(ctx, "UPDATE T_BAS_XUNTONGCONFIG SET FPUSHURL = @Url, FPUSHNOTIFICATION = 1, FEID = @Eid, FSECRET = @Secret",
                    new SqlParam("@Url", KDDbType.String, push.Url), new SqlParam("@Eid", KDDbType.String, register["FEID"]),
                    new SqlParam("@Secret", KDDbType.String, register["FSecret"]));

                // The user names are the lower-case accounts seeded in ContactJobs.
                service.Send(ctx, new[] { new PushMessage { Title = "Expense claim", Description = "Waiting for your approval", Payload = "P1", AppId = "mobile", UserNames = new[] { "alice", "bob" } } });
                Program.Print("Send: the push server received", push.Messages);
            }
        }
    }
}
