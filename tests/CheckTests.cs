/*
 * Tests of ToolsService.ConfigCheck. Each test builds a MOB_ConfigCheck data entity whose
 * FCheckClassName names a check-object class and whose FCheckItems rows each name a check-item
 * class, runs it on a fresh context, and reads the FResult written into each row. Setup is done
 * beforehand by writing rows into the context's database with TestHost.Sql, most often a single
 * T_BAS_XUNTONGCONFIG row with FID 1. Short names are widened in two steps, first by a
 * CheckObjects. or CheckItems. prefix and then by the Tools namespace and assembly. Results come
 * back as True and False, comma separated, in item order.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Tests
{
    public class ConfigCheckTests
    {
        private const string Tools = "Kingdee.BOS.Mobile.App.Core.Tools.";
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test runs on its own
        /// new context.
        /// </summary>
        private readonly Context _ctx = TestHost.NewContext();

        /// <summary>
        /// Makes an assembly-qualified type name, e.g. "CheckItems.CheckMID" becomes
        /// "Kingdee.BOS.Mobile.App.Core.Tools.CheckItems.CheckMID, Kingdee.BOS.Mobile.App.Core".
        /// </summary>
        private static string Name(string type) => Tools + type + ", Kingdee.BOS.Mobile.App.Core";

        private DynamicObject NewCheck(string checkObject, string mobileNo, string objectType, string[] items)
        {
            // The check is a new entity of the MOB_ConfigCheck form's business info, loaded
            // through the metadata service, so it carries the fields and the FCheckItems entry
            // that ConfigCheck reads.
            var check = ServiceHelper.GetService<IMetaDataService>().Load(_ctx, "MOB_ConfigCheck").BusinessInfo.NewObject();
            check["FCheckClassName"] = Name(checkObject);
            check["FMobileNo"] = mobileNo;
            check["FObjectType_Id"] = objectType;
            var rows = (DynamicObjectCollection)check["FCheckItems"];
            foreach (var item in items)
            {
                // Rows are built from the collection's own entity type, so each has the row
                // fields, such as FClassName and the FResult that ConfigCheck fills.
                var row = new DynamicObject(rows.DynamicObjectType);
                row["FClassName"] = Name(item);
                rows.Add(row);
            }
            return check;
        }

        /// <summary>Runs the check object over the items and answers their results, comma separated.</summary>
        private string Check(string checkObject, string mobileNo, string objectType, params string[] items)
        {
            var result = new ToolsService().ConfigCheck(_ctx, NewCheck("CheckObjects." + checkObject, mobileNo, objectType, items.Select(i => "CheckItems." + i).ToArray()));
            // string.Join calls ToString on each boolean result, giving "True" or "False".
            return string.Join(",", ((DynamicObjectCollection)result["FCheckItems"]).Select(r => r["FResult"]));
        }

        /// <summary>
        /// Runs the CheckYunZhiJiaConfig object for a fixed mobile number and the PUR_PurchaseOrder
        /// object type, so these tests vary only the items and the config row.
        /// </summary>
        private string Items(params string[] items) => Check("CheckYunZhiJiaConfig", "13800000001", "PUR_PurchaseOrder", items);

        private void Config(string column, object value) => TestHost.Sql(_ctx, $"INSERT INTO T_BAS_XUNTONGCONFIG (FID, {column}) VALUES (1, @p0)", value);

        [Fact]
        public void ConfigCheck_WritesEachItemsResultOnTheGivenObject()
        {
            // Push is enabled but the content type is not JSON, so the second of the three items
            // is expected to fail.
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_XUNTONGCONFIG (FID, FENABLED, FCONNECTCONTENTTYPE) VALUES (1, 1, 'text/xml')");
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_PUBLICACCOUNT VALUES (100, 'XT-100', 'key')");
            // The items are run under CheckWorkflowConfig, so items are not tied to one check
            // object.
            var check = NewCheck("CheckObjects.CheckWorkflowConfig", "13800000001", "PUR_PurchaseOrder",
                new[] { "CheckItems.YunZhiJiaPushEnabled", "CheckItems.YunZhiJiaContentType", "CheckItems.WorkflowPubAccount" });

            var result = new ToolsService().ConfigCheck(_ctx, check);

            // ConfigCheck writes into the entity it is given and returns that same instance.
            Assert.Same(check, result);
            Assert.Equal(new object[] { true, false, true }, ((DynamicObjectCollection)result["FCheckItems"]).Select(r => r["FResult"]));
        }

        [Fact]
        public void ConfigItems_FailWithoutAConfig()
        {
            // With no config row, each of the five items gives False.
            Assert.Equal("False,False,False,False,False", Items("YunZhiJiaPushEnabled", "YunZhiJiaContentType", "YunZhiJiaServerURL", "K3CloudServerURL", "CheckMID"));
        }

        /// <summary>
        /// The scheme is matched ignoring case; another scheme, or a scheme with nothing after it,
        /// fails.
        /// </summary>
        [Theory]
        [InlineData("http://host/k3cloud/", "True")]
        [InlineData("HTTPS://host/k3cloud/", "True")]
        [InlineData("ftp://host/k3cloud/", "False")]
        [InlineData("http://", "False")]
        public void K3CloudServerURL_NeedsHttpOrHttpsAndMoreThanTheScheme(string host, string expected)
        {
            Config("FCLOUDSERVICEHOST", host);
            Assert.Equal(expected, Items("K3CloudServerURL"));
        }

        /// <summary>
        /// Only application/json, in any case, passes; added parameters such as a charset, and
        /// null, fail.
        /// </summary>
        [Theory]
        [InlineData("APPLICATION/JSON", "True")]
        [InlineData("application/json; charset=utf-8", "False")]
        [InlineData(null, "False")]
        public void YunZhiJiaContentType_IsExactlyJson(string contentType, string expected)
        {
            Config("FCONNECTCONTENTTYPE", contentType);
            Assert.Equal(expected, Items("YunZhiJiaContentType"));
        }

        [Theory]
        [InlineData(true, "True")]
        [InlineData(false, "False")]
        [InlineData(null, "False")]
        public void YunZhiJiaPushEnabled_FollowsTheEnabledFlag(bool? enabled, string expected)
        {
            // A null flag fails like false.
            Config("FENABLED", enabled);
            Assert.Equal(expected, Items("YunZhiJiaPushEnabled"));
        }

        /// <summary>
        /// The address is compared ignoring case, and a shorter prefix of it fails.
        /// </summary>
        [Theory]
        [InlineData("https://KINGDEE.yunzhijia.com/pubacc/pubsend", "True")]
        [InlineData("https://kingdee.yunzhijia.com/pubacc", "False")]
        public void YunZhiJiaServerURL_IsTheFixedAddress(string url, string expected)
        {
            Config("FCONNECTSERVERURL", url);
            Assert.Equal(expected, Items("YunZhiJiaServerURL"));
        }

        [Fact]
        public void CheckMIDAndKey_NeedTheIdAndItsKeyFileInAppData()
        {
            // The directory ends with a separator, so the plain concatenations below form paths
            // inside it.
            var dir = Path.Combine(Path.GetTempPath(), "mobile-tests-app-" + _ctx.DBId) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir + "App_Data");
            File.WriteAllText(dir + "App_Data/10109.key", "key");
            // Gives the test an application path and a current HttpContext that both point at the
            // temp directory, where the key file named after the id is placed in App_Data.
            AppDomain.CurrentDomain.SetData(".appPath", dir);
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("/", dir, "", "", new StringWriter()));
            try
            {
                Config("FEID", "10109");
                // With FEID 10109 and 10109.key present both items pass; without the file only the
                // id item passes; a blank id fails both.
                Assert.Equal("True,True", Items("CheckMID", "CheckMIDKey"));
                File.Delete(dir + "App_Data/10109.key");
                Assert.Equal("True,False", Items("CheckMID", "CheckMIDKey"));
                TestHost.Sql(_ctx, "UPDATE T_BAS_XUNTONGCONFIG SET FEID = ' '");
                Assert.Equal("False,False", Items("CheckMID", "CheckMIDKey"));
            }
            finally
            {
                // The HttpContext and app path are static, so they are reset and the directory
                // removed even when an assertion fails.
                HttpContext.Current = null;
                AppDomain.CurrentDomain.SetData(".appPath", null);
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("K3CloudUserMobile", "T_SEC_USER")]
        [InlineData("YunZhiJiaUserMap", "T_SEC_XTuserMap")]
        public void PhoneItems_NeedExactlyOneRowForThePlainOrHashedPhone(string item, string table)
        {
            // '111' is stored plain with the SHA-256 of "333" as its hash, and '222' twice with no
            // hash.
            TestHost.Sql(_ctx, $"INSERT INTO {table} (FPHONE, FPHONE_SHA) VALUES ('111', @p0), ('222', NULL), ('222', NULL)", AesEncrypUtils.GetSha256Hash("333"));
            string Run(string phone) => Check("CheckWorkflowConfig", phone, "X", item);

            // Exactly one plain match passes, a duplicate or a hash-only match fails, and a null
            // mobile number passes.
            Assert.Equal("True,False,False,False,True", string.Join(",", new[] { "111", "222", "333", "444", null }.Select(Run)));
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_USEROPTIONCONFIG VALUES ('1')");
            // Once T_BAS_USEROPTIONCONFIG holds '1' the match goes by hash: "333" now passes
            // through its stored SHA-256 and "111" fails.
            Assert.Equal("False,True", Run("111") + "," + Run("333"));
        }

        [Fact]
        public void WorkflowMobileForm_NeedsAMobileFormRowAndEnabledNeedsItsSwitch()
        {
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_MobileFormConfig (FBILLTYPE, FFORMID, FISUSEMOBILE) VALUES ('A', 'BAS_MobileFormConfig', '1'), ('B', 'BAS_MobileFormConfig', '0'), ('C', 'BAS_Other', '1')");
            // The object type argument acts as the bill type, and no mobile number is given.
            string Run(string billType) => Check("CheckWorkflowConfig", null, billType, "WorkflowMoblieForm", "WorkflowMoblieFormEnabled");

            // Only rows of form BAS_MobileFormConfig count: A passes both, B with switch '0' fails
            // the enabled item, C of another form and D with no row fail both.
            Assert.Equal(new[] { "True,True", "True,False", "False,False", "False,False" }, new[] { "A", "B", "C", "D" }.Select(Run));
        }

        [Theory]
        [InlineData(100, "XT-100", "key", "True")]
        [InlineData(101, "XT-100", "key", "False")]
        [InlineData(100, " ", "key", "False")]
        [InlineData(100, "XT-100", null, "False")]
        public void WorkflowPubAccount_NeedsAccount100WithIdAndKey(int id, string accountId, string key, string expected)
        {
            // Passes only for account 100 with a non-blank id and a key; a blank id or a null key
            // fails.
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_PUBLICACCOUNT VALUES (@p0, @p1, @p2)", id, accountId, key);
            Assert.Equal(expected, Items("WorkflowPubAccount"));
        }

        [Theory]
        [InlineData("5960ab56a84b83", 1, "True")]
        [InlineData("5960ab56a84b83", 3, "True")]
        [InlineData("5960ab56a84b83", 0, "False")]
        [InlineData("other", 1, "False")]
        public void MsgReSendSchedule_MustExistAndBeEnabledOrAborted(string typeId, int status, string expected)
        {
            // A schedule of the type id in the first cases with status 1 or 3 passes; status 0 or
            // another type fails.
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_SCHEDULEINFO (FSCHEDULETYPEID, FSTATUS) VALUES (@p0, @p1)", typeId, status);
            Assert.Equal(expected, Items("YunZhiJiaMsgReSendScheduleCheck"));
        }

        [Fact]
        public void MobileDataCenter_IsTheContextsDataCenterWithMobileEnabled()
        {
            // The context's data center starts with mobile enabled; switching its MobileEnabled
            // flag off turns the item to False.
            Assert.Equal("True", Items("MobileDataCenter"));
            DataCenter.Get(_ctx.DBId).MobileEnabled = false;
            Assert.Equal("False", Items("MobileDataCenter"));
        }

        [Theory]
        [InlineData("CheckItems.CheckMID", "CheckItems.CheckMID")]
        [InlineData("CheckObjects.CheckWorkflowConfig", "CheckObjects.CheckWorkflowConfig")]
        public void ClassNameOfAnotherKind_IsRefused(string checkObject, string item)
        {
            // A class of the wrong kind in either place, an item as the check object or a check
            // object as an item, makes ConfigCheck throw ApplicationException.
            var check = NewCheck(checkObject, null, null, new[] { item });
            Assert.Throws<ApplicationException>(() => new ToolsService().ConfigCheck(_ctx, check));
        }
    }
}
