/*
 * Tests of MobileService in three areas: the mobile config read from T_BAS_XUNTONGCONFIG and the
 * app tables, the user's common functions on the mobile console with their permission filtering,
 * saving and deleting, and the choice of core console from T_BAS_MOBUSERCONSOLE. Each test gets a
 * new context from TestHost, writes the rows it needs with TestHost.Sql, calls the service and
 * compares the result. CommonFunctionTests seeds one set of console, permission and saved-function
 * rows in its constructor, which xUnit runs again for each test. Several tests change the context
 * itself, such as its organisation, client parameters or entry role, before the call.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.App.Core.MainConsole;
using Xunit;

namespace Tests
{
    public class MobileConfigTests
    {
        private readonly Context _ctx = TestHost.NewContext();
        private readonly MobileService _service = new MobileService();

        private void Config(string host, string dbId, string flag = null, int limit = 0, int retention = 0)
        {
            // The one flag value is bound to all five send and resend columns through @p2, so a
            // test turns them all on, all off, or leaves them all null.
            TestHost.Sql(_ctx, @"INSERT INTO T_BAS_XUNTONGCONFIG (FID, FCLOUDSERVICEHOST, FDBID, FSELSENDWXMSG, FSELSENDDDMSG, FSELSENDOOMSG, FSELSENDLIGHTAPPMSG,
                FRESENDLIGHTAPPMSG, FLIGHTAPPMSGRESENDTIMELIMIT, FLIGHTAPPMSGLOGRETENTIONDAYS) VALUES (1, @p0, @p1, @p2, @p2, @p2, @p2, @p2, @p3, @p4)", host, dbId, flag, limit, retention);
        }

        [Fact]
        public void GetMobileConfig_ReadsTheConfigRow()
        {
            // The host has spaces around it and no trailing slash; the config is expected to trim
            // it and add the slash.
            Config(" http://cloud ", _ctx.DBId, "0", 3, 60);

            var config = _service.GetMobileConfig(_ctx);

            Assert.Equal("http://cloud/", config.ServiceHost);
            // FDBID equals the context's DBId, so the row is neither new nor a backup, and flag
            // "0" turns off all five flags.
            Assert.False(config.IsNew || config.IsBak || config.SendWXMsg || config.SendDDMsg || config.SendOOMsg || config.SendLightAppMsg || config.ResendLightAppMsg);
            // SendYzjMsg stays true even with every flag column set to "0".
            Assert.True(config.SendYzjMsg);
            Assert.Equal(3, config.ResendLightAppMsgTimeLimit);
            Assert.Equal(60, config.LightAppMsgLogRetentionDays);
        }

        [Fact]
        public void GetMobileConfig_StopsWithoutRowWithoutHostAndOnABackupDatabase()
        {
            // With no config row the Yzj, light app and resend flags are true, and the host is
            // null.
            var none = _service.GetMobileConfig(_ctx);
            Assert.True(none.SendYzjMsg && none.SendLightAppMsg && none.ResendLightAppMsg);
            Assert.False(none.IsNew || none.IsBak);
            Assert.Null(none.ServiceHost);

            // A row without a host makes the config count as new.
            Config(null, _ctx.DBId, "1");
            Assert.True(_service.GetMobileConfig(_ctx).IsNew);

            // A FDBID other than the context's DBId makes the config a backup: the host is still
            // read, but WX is off although the row's flags are "1".
            TestHost.Sql(_ctx, "UPDATE T_BAS_XUNTONGCONFIG SET FCLOUDSERVICEHOST = 'http://cloud/', FDBID = 'other'");
            var bak = _service.GetMobileConfig(_ctx);
            Assert.True(bak.IsBak);
            Assert.Equal("http://cloud/", bak.ServiceHost);
            Assert.False(bak.SendWXMsg || bak.IsNew);
        }

        [Fact]
        public void GetMobileConfig_UnsetFlagsFallBackToTheConfiguredApps()
        {
            // With the flags left null, WX, DD and OO come from the agent and corp tables, while
            // light app and resend stay true.
            Config("http://cloud/", null);
            // A non-default agent and an app of another cloud app id do not count.
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_QYWXAGENT VALUES (1, '0')");
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_DDCORPINFO (FID, FCLOUDAPPID, FCORPID) VALUES (1, 200, 'ding')");
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_INTEGRATIONINFO (FID, FCLOUDAPPID, FCORPID) VALUES (1, 200, 'corp')");
            var off = _service.GetMobileConfig(_ctx);
            Assert.False(off.SendWXMsg || off.SendDDMsg || off.SendOOMsg);
            Assert.True(off.SendLightAppMsg && off.ResendLightAppMsg);

            // An agent with '1' and corp rows of cloud app id 100 turn on all three flags.
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_QYWXAGENT VALUES (2, '1')");
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_DDCORPINFO (FID, FCLOUDAPPID, FCORPID) VALUES (2, 100, 'ding')");
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_INTEGRATIONINFO (FID, FCLOUDAPPID, FCORPID) VALUES (2, 100, 'corp')");
            var on = _service.GetMobileConfig(_ctx);
            Assert.True(on.SendWXMsg && on.SendDDMsg && on.SendOOMsg);
        }

        /// <summary>
        /// A limit of 0 gives 7, otherwise it is kept; retention of 0 or 300 gives 30, while 299 is
        /// kept.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 7, 30)]
        [InlineData(5, 300, 5, 30)]
        [InlineData(5, 299, 5, 299)]
        public void GetMobileConfig_ResendLimitAndRetentionDefaults(int limit, int retention, int expectedLimit, int expectedRetention)
        {
            Config("http://cloud/", _ctx.DBId, "1", limit, retention);

            var config = _service.GetMobileConfig(_ctx);

            Assert.Equal(expectedLimit, config.ResendLightAppMsgTimeLimit);
            Assert.Equal(expectedRetention, config.LightAppMsgLogRetentionDays);
        }
    }

    public class CommonFunctionTests
    {
        private readonly Context _ctx = TestHost.NewContext();
        private readonly MobileService _service = new MobileService();

        public CommonFunctionTests()
        {
            // Group PHONE is marked '0' and PAD '1'; the console rows below split between them by
            // FFUNCGROUPID.
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_MOBILEFUNCGROUP VALUES ('PHONE', '0'), ('PAD', '1')");
            // F2 needs a permission the user lacks, F3 needs none, F4 is the pad entry and F5 has
            // status '0'.
            TestHost.Sql(_ctx, @"INSERT INTO T_BAS_MOBILECONSOLE (FID, FOBJECTID, FPERMISSIONITEMID, FFUNCGROUPID, FSTATUS, FISSYSPRESET) VALUES
                ('F1', 'BD_Customer', 'View', 'PHONE', '1', '1'), ('F2', 'SAL_Order', 'View', 'PHONE', '1', '0'), ('F3', 'MOB_Notice', NULL, 'PHONE', '1', '0'),
                ('F4', 'BD_Customer', 'Edit', 'PAD', '1', '0'), ('F5', 'MOB_Notice', NULL, 'PHONE', '0', '0')");
            TestHost.Sql(_ctx, @"INSERT INTO T_BAS_MOBILECONSOLE_L (FID, FLOCALEID, FNAME) VALUES ('F1', 2052, 'Customers'), ('F1', 1033, 'Customers EN'),
                ('F2', 2052, 'Orders'), ('F3', 2052, 'Notices'), ('F4', 2052, 'Customers pad'), ('F5', 2052, 'Old')");
            // The user holds View and Edit on BD_Customer, both in organisation 1.
            TestHost.Sql(_ctx, "INSERT INTO T_SEC_USERPERMISSION VALUES (@p0, 1, 'BD_Customer', 'View'), (@p0, 1, 'BD_Customer', 'Edit')", _ctx.UserId);
            // Saved entry 7 (F1) belongs to the context's user and entry 8 (F3) to user 1.
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_MOBILEUSERFUNCTION VALUES (7, 'F1', @p0), (8, 'F3', 1)", _ctx.UserId);
        }

        /// <summary>
        /// A function saved by the user is marked with "+".
        /// </summary>
        private string Ids() => string.Join(",", _service.GetUserCommonFunction(_ctx).Select(f => f.FunctionId + (f.IsAdd ? "+" : "")));

        /// <summary>
        /// Lists the saved rows as function:user, ordered by function id.
        /// </summary>
        private string Saved() => TestHost.Scalar<string>(_ctx, "SELECT GROUP_CONCAT(FFUNCTIONID || ':' || FUSERID) FROM (SELECT * FROM T_BAS_MOBILEUSERFUNCTION ORDER BY FFUNCTIONID)");

        [Fact]
        public void GetUserCommonFunction_PhoneEntriesOfTheLocaleKeptByPermission()
        {
            var functions = _service.GetUserCommonFunction(_ctx);

            // F2 lacks a permission, F4 is pad and F5 is disabled, so only F1 and F3 remain; only
            // F1 is saved by this user, so only it is marked.
            Assert.Equal("F1+,F3", Ids());
            var f1 = functions[0];
            // F1 takes the 2052 name, the id of the user's saved row and the preset flag of its
            // console row.
            Assert.Equal(new object[] { "Customers", "BD_Customer", "View", 7, 100001, true }, new object[] { f1.FunctionName, f1.FormId, f1.PermissionItemId, f1.Id, f1.UserId, f1.IsSysPreSet });
        }

        [Fact]
        public void GetUserCommonFunctionForPad_PadEntriesOnly()
        {
            var functions = _service.GetUserCommonFunctionForPad(_ctx);

            Assert.Equal("F4 Customers pad", string.Join(",", functions.Select(f => f.FunctionId + " " + f.FunctionName + (f.IsAdd ? "+" : ""))));
        }

        [Fact]
        public void GetAllowObjectPermissionActions_HeldActionsOfPhoneOrPad()
        {
            // Only permission items the user holds are listed, so SAL_Order View does not appear.
            string Actions(bool isPad) => string.Join(",", _service.GetAllowObjectPermissionActions(_ctx, isPad).Select(a => a.Id + " " + a.InvName));

            Assert.Equal("BD_Customer View", Actions(false));
            Assert.Equal("BD_Customer Edit", Actions(true));
        }

        /// <summary>
        /// Null or AllDisplayModel skip the organisation check; OrgDisplayModel, in any case, keeps
        /// F1 only when the current organisation is 1, where its permission is held, while F3 needs
        /// no permission and stays.
        /// </summary>
        [Theory]
        [InlineData(null, 2, "F1+,F3")]
        [InlineData("{\"key\":\"AllDisplayModel\"}", 2, "F1+,F3")]
        [InlineData("{\"key\":\"orgdisplaymodel\"}", 1, "F1+,F3")]
        [InlineData("{\"key\":\"OrgDisplayModel\"}", 2, "F3")]
        public void PermissionFilter_ChecksTheCurrentOrganisationOnlyInOrgDisplayMode(string displayModel, long orgId, string expected)
        {
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_USERPARAMETER VALUES (@p0, ' ', 'CurDisplayModel', @p1)", _ctx.UserId, displayModel);
            _ctx.CurrentOrganizationInfo.ID = orgId;

            Assert.Equal(expected, Ids());
        }

        [Fact]
        public void SaveUserCommonFunctions_AddsNewAndDeletesRemoved()
        {
            // An entry with an Id and IsAdd false is deleted, one with IsAdd true is added for the
            // context's user, and F5, never saved, leaves nothing; user 1's F3 row is untouched.
            _service.SaveUserCommonFunctions(_ctx, new[]
            {
                new UserCommonFunction { Id = 7, FunctionId = "F1", IsAdd = false },
                new UserCommonFunction { FunctionId = "F2", IsAdd = true },
                new UserCommonFunction { FunctionId = "F5", IsAdd = false }
            });

            Assert.Equal("F2:100001,F3:1", Saved());
        }

        [Fact]
        public void SaveUserCommonFunctions_RollsBackTheDeleteWhenTheAddFails()
        {
            // The trigger aborts every insert, so the add in the save fails.
            TestHost.Sql(_ctx, "CREATE TRIGGER NoAdd BEFORE INSERT ON T_BAS_MOBILEUSERFUNCTION BEGIN SELECT RAISE(ABORT, 'no add'); END");

            Assert.ThrowsAny<Exception>(() => _service.SaveUserCommonFunctions(_ctx, new[]
            {
                new UserCommonFunction { Id = 7, FunctionId = "F1", IsAdd = false },
                new UserCommonFunction { FunctionId = "F2", IsAdd = true }
            }));

            // Entry 7 is still there, so the delete and the add run in one transaction that is
            // rolled back as a whole.
            Assert.Equal("F1:100001,F3:1", Saved());
        }

        [Fact]
        public void DeleteUserCommonFunction_DeletesTheUsersEntryOnly()
        {
            // Deleting F3 does not touch user 1's F3 row, since only the context user's entries
            // are deleted.
            _service.DeleteUserCommonFunction(_ctx, "F1");
            _service.DeleteUserCommonFunction(_ctx, "F3");

            Assert.Equal("F3:1", Saved());
        }
    }

    public class CoreConsoleTests
    {
        private readonly Context _ctx = TestHost.NewContext();

        private void Entry(long userId, string allUsers, string releaseType, string objectTypeId)
        {
            // FCHECKALLUSER '1' marks an all-users row, and FRELEASETYPE '1' marks the pad
            // console.
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_MOBUSERCONSOLE (FUSERID, FCHECKALLUSER, FRELEASETYPE, FOBJECTTYPEID) VALUES (@p0, @p1, @p2, @p3)", userId, allUsers, releaseType, objectTypeId);
        }

        [Fact]
        public void GetMobileUserCoreConsole_UserLevelBeforeAllUsers()
        {
            // With no rows the result is an empty string; another user's row is ignored, the
            // all-users row is used, and the user's own row then takes its place.
            Assert.Equal("", new MobileService().GetMobileUserCoreConsole(_ctx));
            Entry(0, "1", "0", "AllPhone");
            Entry(1, "0", "0", "OtherUser");
            Assert.Equal("AllPhone", new MobileService().GetMobileUserCoreConsole(_ctx));
            Entry(_ctx.UserId, "0", "0", "UserPhone");
            Assert.Equal("UserPhone", new MobileService().GetMobileUserCoreConsole(_ctx));
        }

        /// <summary>
        /// SFCAndroidPAD in the client parameters picks the pad console only where the user has a
        /// row of their own, and falls back to the all-users phone console otherwise; entry role
        /// "pad" picks the pad console at both levels, and SFCAndroidPDA counts as a phone.
        /// </summary>
        [Theory]
        [InlineData("x;SFCAndroidPAD", null, true, "UserPad")]
        [InlineData("x;SFCAndroidPAD", null, false, "AllPhone")]
        [InlineData("SFCAndroidPDA", null, true, "UserPhone")]
        [InlineData(null, "pad", true, "UserPad")]
        [InlineData(null, "pad", false, "AllPad")]
        public void GetMobileUserCoreConsole_PadFromClientParametersOrEntryRole(string clientParameters, string entryRole, bool userLevel, string expected)
        {
            Entry(0, "1", "0", "AllPhone");
            Entry(0, "1", "1", "AllPad");
            if (userLevel)
            {
                Entry(_ctx.UserId, "0", "0", "UserPhone");
                Entry(_ctx.UserId, "0", "1", "UserPad");
            }
            _ctx.ClientInfo.ClientParameters = clientParameters;
            _ctx.EntryRole = entryRole;

            Assert.Equal(expected, new MobileService().GetMobileUserCoreConsole(_ctx));
        }
    }
}
