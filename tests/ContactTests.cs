/*
 * Exercises MobileService's contact, sign-in, F8-list and organisation queries, plus
 * CRMMobileService's activity save, each against a fresh data center. The constructor seeds the
 * same data for every test: three organisations, three departments, two posts, and three users
 * with employee, staff and first-post rows. The context belongs to user 1, Alice. Each test calls
 * one service method and compares the returned rows with the expected order and content, usually
 * after joining them with a helper into a comma-separated string. A few tests insert extra rows
 * before the call.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.BusinessEntity.Mobile;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.BusinessEntity.DataEntity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Xunit;

namespace Tests
{
    public class ContactTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own data center. User id 1
        /// makes Alice the caller, whom contact searches leave out unless asked.
        /// </summary>
        private readonly Context _ctx = TestHost.NewContext(1);
        private readonly MobileService _service = new MobileService();

        /// <summary>Orgs 1 and 2 have departments (10 Sales > 11 Sales East, 20 Support), org 3 none; Alice (the caller), Bob and Carol work in 10, 11 and 20.</summary>
        public ContactTests()
        {
            // Lowercase hex SHA-256 of Bob's phone number, bound as @p0 into his user row. It lets
            // the encrypted-phone search match the whole number. Alice and Carol store NULL there.
            var sha = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("13800000002")).Select(b => b.ToString("x2")));
            TestHost.Sql(_ctx, "INSERT INTO T_ORG_ORGANIZATIONS VALUES (1, '100', 'C', 'A'), (2, '200', 'C', 'A'), (3, '300', 'C', 'A')");
            TestHost.Sql(_ctx, "INSERT INTO T_ORG_ORGANIZATIONS_L (FORGID, FLOCALEID, FNAME) VALUES (1, 2052, 'Head'), (2, 2052, 'Branch'), (3, 2052, 'Holding')");
            // Department 11 sits under 10 with level code .10.11., which the level-code and
            // department-level queries depend on. Department 20 belongs to organisation 2, and
            // organisation 3 gets no department.
            TestHost.Sql(_ctx, "INSERT INTO T_BD_DEPARTMENT VALUES (10, 'D10', 1, 0, '.10.', 'A', 'C'), (11, 'D11', 1, 10, '.10.11.', 'A', 'C'), (20, 'D20', 2, 0, '.20.', 'A', 'C')");
            TestHost.Sql(_ctx, "INSERT INTO T_BD_DEPARTMENT_L (FDEPTID, FLOCALEID, FNAME) VALUES (10, 2052, 'Sales'), (11, 2052, 'Sales East'), (20, 2052, 'Support')");
            TestHost.Sql(_ctx, "INSERT INTO T_ORG_POST VALUES (1, 'A', 'C'), (2, 'A', 'C')");
            TestHost.Sql(_ctx, "INSERT INTO T_ORG_POST_L (FPOSTID, FLOCALEID, FNAME) VALUES (1, 2052, 'Manager'), (2, 2052, 'Clerk')");
            TestHost.Sql(_ctx, "INSERT INTO T_SEC_USER VALUES (1, 'a01', 'Alice', '13800000001', NULL, 'A', '1', 1), (2, 'a02', 'Bob', '13800000002', @p0, 'A', '1', 2), (3, 'a03', 'Carol', '13800000003', NULL, 'A', '1', 3)", sha);
            TestHost.Sql(_ctx, "INSERT INTO T_HR_EMPINFO VALUES (1, 1, 'A', 'C'), (2, 2, 'A', 'C'), (3, 3, 'A', 'C')");
            // Alice alone also gets a name under locale 1033, so the locale test can tell which
            // name row was used.
            TestHost.Sql(_ctx, "INSERT INTO T_HR_EMPINFO_L (FID, FLOCALEID, FNAME) VALUES (1, 2052, 'Alice Smith'), (2, 2052, 'Bob Jones'), (3, 2052, 'Carol Brown'), (1, 1033, 'Alice EN')");
            // Places Alice, Bob and Carol in departments 10, 11 and 20 with posts Manager, Clerk
            // and Clerk. These are the names the department and post searches match.
            TestHost.Sql(_ctx, "INSERT INTO T_BD_STAFF VALUES (1, 1, 10, 1, 'A', 'C'), (2, 2, 11, 2, 'A', 'C'), (3, 3, 20, 2, 'A', 'C')");
            TestHost.Sql(_ctx, "INSERT INTO T_BD_STAFFPOSTINFO (FSTAFFID, FISFIRSTPOST) VALUES (1, '1'), (2, '1'), (3, '1')");
        }

        /// <summary>
        /// Joins the Name of each returned user in order, so one assertion checks both content and
        /// order. An empty array gives "".
        /// </summary>
        private static string Names(DynamicObject[] users) => string.Join(",", users.Select(u => u["Name"]));

        private static string Column(DynamicObjectCollection rows, string name) => string.Join(",", rows.Select(r => r[name]));

        [Fact]
        public void SaveSignInInfo_WritesUserPositionAddressAndTime()
        {
            var time = new DateTime(2026, 3, 1, 8, 30, 0);
            var result = _service.SaveSignInInfo(_ctx, new SignInInfo { UserId = 2, Latitude = 22.5m, Longitude = 114.25m, Address = "Main St 1", SignInTime = time });

            Assert.True(result.IsSuccess);
            // The decimals are concatenated in SQL, and the expected text shows 22.5 and 114.25
            // must come back without padding zeros.
            Assert.Equal("2|22.5|114.25|Main St 1", TestHost.Scalar<string>(_ctx, "SELECT FUSERID || '|' || FLATITUDE || '|' || FLONGITUDE || '|' || FADDRESS FROM T_MOB_SIGNININFO"));
            // The stored time is read back as text and parsed with the invariant culture, so the
            // round trip must keep the exact minute.
            Assert.Equal(time, Convert.ToDateTime(TestHost.Scalar<string>(_ctx, "SELECT FSIGNINTIME FROM T_MOB_SIGNININFO"), CultureInfo.InvariantCulture));
        }

        [Fact]
        public void GetCustF8List_OrdersByTypeDefaultSysDateAndTakesOnlyTheHeadEntityFilter()
        {
            // Worked order: A has type T2 and sorts last. Among the T1 rows, E comes first as the
            // only default. Next come the non-system rows D (newer date) and C, then system row B,
            // giving E,D,C,B,A.
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_CUSTF8LIST (FID, FOBJECTTYPEID, FISDEFAULT, FISSYS, FMODIFYDATE) VALUES ('A', 'T2', 0, '0', '2026-01-01'), ('B', 'T1', 0, '1', '2026-01-01'), " +
                "('C', 'T1', 0, '0', '2026-01-01'), ('D', 'T1', 0, '0', '2026-02-01'), ('E', 'T1', 1, '1', '2026-01-01')");

            Assert.Equal("E,D,C,B,A", Column(_service.GetCustF8List(_ctx, null), "FID"));
            // A plain OQLFilterItem changes nothing: all five rows still come back in the same
            // order.
            Assert.Equal("E,D,C,B,A", Column(_service.GetCustF8List(_ctx, new OQLFilter { new OQLFilterItem { FilterString = "FID = 'A'" } }), "FID"));
            var filter = new OQLFilter { new OQLFilterItem { FilterString = "FID = 'A'" }, new OQLFilterHeadEntityItem { FilterString = "FISSYS = '1'" } };
            // Adding a head-entity item applies only that item, FISSYS = '1', leaving the system
            // rows E and B in their sorted order.
            Assert.Equal("E,B", Column(_service.GetCustF8List(_ctx, filter), "FID"));
        }

        [Fact]
        public void SaveCustF8List_InsertsStatus1UpdatesStatus2AndDeletesTheDeletedIds()
        {
            TestHost.Sql(_ctx, "INSERT INTO T_MOB_CUSTF8LIST (FID, FCLASSNAME, FISSYS) VALUES ('A', 'Old', '1'), ('B', 'Keep', '1'), ('C', 'Gone', '1')");
            var type = ServiceHelper.GetService<IMetaDataService>().Load(_ctx, "MOB_CustF8List").BusinessInfo.GetDynamicObjectType();
            // Builds a MOB_CustF8List object. Only Id, Status and ClassName differ between the
            // rows passed to the save.
            DynamicObject Row(string id, string status, string className) => new DynamicObject(type)
            {
                ["Id"] = id, ["Status"] = status, ["ObjectTypeId_Id"] = "BD_Customer", ["MobileObjectTypeId_Id"] = "MOB_Customer",
                ["ModifierId_Id"] = 1, ["ModifyDate"] = DateTime.Now, ["ClassName"] = className, ["IsDefault"] = 1
            };

            // Status 1 inserts N, status 2 updates A, and status 0 leaves B untouched. C is passed
            // only in the deleted-id list.
            var result = _service.SaveCustF8List(_ctx, new[] { Row("N", "1", "New"), Row("A", "2", "Changed"), Row("B", "0", "Ignored") }, new[] { "C" });

            Assert.True(result.IsSuccess);
            // Worked result: A now reads Changed with default 1 and keeps FISSYS 1. B keeps Keep
            // with an empty default. N is inserted with default 1 and FISSYS 0. C is gone.
            Assert.Equal("A Changed 1 1,B Keep  1,N New 1 0", TestHost.Scalar<string>(_ctx,
                "SELECT GROUP_CONCAT(FID || ' ' || FCLASSNAME || ' ' || IFNULL(FISDEFAULT, '') || ' ' || FISSYS) FROM (SELECT * FROM T_MOB_CUSTF8LIST ORDER BY FID)"));
        }

        [Fact]
        public void GetSelectContactRelatedInfo_GivesNameDepartmentAndPostInTheUserLocale()
        {
            // Ids come as strings and 2 is repeated, yet exactly one row per user comes back, Bob
            // then Carol.
            var rows = _service.GetSelectContactRelatedInfo(_ctx, new[] { "2", "3", "2" });

            Assert.Equal("Bob Jones,Carol Brown", Column(rows, "FEMPNAME"));
            Assert.Equal("Sales East,Support", Column(rows, "FDEPTNAME"));
            Assert.Equal("Clerk,Clerk", Column(rows, "FPOSTNAME"));
            // With locale 1033 only Alice has a name row, and the result holds her English name
            // alone. Bob, who has no name in that locale, does not appear at all.
            _ctx.UserLocale = new CultureInfo(1033);
            Assert.Equal("1 Alice EN", string.Join(",", _service.GetSelectContactRelatedInfo(_ctx, new[] { "1", "2" }).Select(r => r["FUSERID"] + " " + r["FEMPNAME"])));
        }

        [Fact]
        public void GetSelectContactRelatedInfoByOrdDept_KeepsTheChosenUsersOfTheDepartmentAndOrganisation()
        {
            var all = new[] { "1", "2", "3" };

            // Organisation 0 with department 11 keeps only Bob, together with his department and
            // post names.
            Assert.Equal("Bob Jones Sales East Clerk", string.Join(",", _service.GetSelectContactRelatedInfoByOrdDept(_ctx, all, 0, 11).Select(r => $"{r["FEMPNAME"]} {r["FDEPTNAME"]} {r["FPOSTNAME"]}")));
            Assert.Equal("3", Column(_service.GetSelectContactRelatedInfoByOrdDept(_ctx, all, 2, 20), "FUSERID"));
            // Department 11 belongs to organisation 1, so pairing it with organisation 2 gives no
            // rows.
            Assert.Empty(_service.GetSelectContactRelatedInfoByOrdDept(_ctx, all, 2, 11));
        }

        [Fact]
        public void Organisations_DepartmentsAndLevelCode()
        {
            // Organisation 3 has no department and is left out.
            Assert.Equal("Head,Branch", Column(_service.GetOrganizationsThatExistDepartments(_ctx), "FNAME"));
            // Organisation 0 spans both organisations but lists only 10 and 20. Department 11, the
            // child of 10, is absent.
            Assert.Equal("10,20", Column(_service.GetDepartmentsByOrgId(_ctx, 0), "FDEPTID"));
            Assert.Equal("20", Column(_service.GetDepartmentsByOrgId(_ctx, 2), "FDEPTID"));
            // Passing 10 as the third argument lists that department's child instead.
            Assert.Equal("Sales East", Column(_service.GetDepartmentsByOrgId(_ctx, 1, 10), "FNAME"));
            Assert.Equal(".10.11.", _service.GetDepartmentLevelCode(_ctx, 11));
            // An unknown department gives an empty string rather than null.
            Assert.Equal("", _service.GetDepartmentLevelCode(_ctx, 99));
        }

        /// <summary>
        /// Each key hits one field: account (a03), name prefix (Bo), phone prefix, employee name,
        /// department name or post name. Alice is the caller and never appears, so searching her
        /// own name gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("a03", "Carol")]
        [InlineData("Bo", "Bob")]
        [InlineData("1380000000", "Bob,Carol")]
        [InlineData("Brown", "Carol")]
        [InlineData("East", "Bob")]
        [InlineData("Clerk", "Bob,Carol")]
        [InlineData("Alice", "")]
        public void SearchContacts_ByAccountNamePhoneEmployeeDepartmentOrPostWithoutSelf(string key, string expected)
        {
            Assert.Equal(expected, Names(_service.SearchContacts(_ctx, key)));
        }

        [Fact]
        public void SearchContacts_EncryptedPhoneMatchesTheWholeNumberByHash()
        {
            // A '1' in the user option config switches phone search to the hash. Only the whole
            // number matches, through Bob's stored hash, and the prefix that found two users in
            // the plain theory now finds none.
            TestHost.Sql(_ctx, "INSERT INTO T_BAS_USEROPTIONCONFIG VALUES ('1')");

            Assert.Equal("Bob", Names(_service.SearchContacts(_ctx, "13800000002")));
            Assert.Equal("", Names(_service.SearchContacts(_ctx, "1380000000")));
        }

        [Fact]
        public void SearchContacts_SelectedUserListSelfOnlyWhenAskedAndPaged()
        {
            // @UserSelectRecord followed by ids lists those users. The caller, id 1, is dropped
            // unless includeSelf is true.
            Assert.Equal("Bob", Names(_service.SearchContacts(_ctx, "@UserSelectRecord1,2")));
            Assert.Equal("Alice,Bob", Names(_service.SearchContacts(_ctx, "@UserSelectRecord1,2", includeSelf: true)));
            // Paged by the second and third arguments. Page 0 of size 2 gives Alice,Bob, page 1
            // gives Carol, and page 2 is past the end and empty.
            Assert.Equal("Alice,Bob", Names(_service.SearchContacts(_ctx, "", 0, 2, 2052, true)));
            Assert.Equal("Carol", Names(_service.SearchContacts(_ctx, "", 1, 2, 2052, true)));
            Assert.Empty(_service.SearchContacts(_ctx, "", 2, 2, 2052, true));
        }

        /// <summary>
        /// Organisation 1 alone gives its staff, Alice and Bob. Department 10 alone also gives Bob,
        /// whose department 11 lies under 10. Organisation 2 with department 10 gives nothing,
        /// because 10 belongs to organisation 1.
        /// </summary>
        [Theory]
        [InlineData(1, 0, "Alice,Bob")]
        [InlineData(0, 10, "Alice,Bob")]
        [InlineData(2, 10, "")]
        public void SearchContactsByDept_FiltersByOrganisationAndDepartmentLevel(int orgId, int deptId, string expected)
        {
            Assert.Equal(expected, Names(_service.SearchContactsByDept(_ctx, "", 0, 10, 2052, true, orgId, deptId)));
        }

        [Fact]
        public void GetContactsByOrgDept_TakesTheDepartmentOnlyAndSelfByDefault()
        {
            // Adds staff row 4 in department 11 with post 1 and no first-post row.
            TestHost.Sql(_ctx, "INSERT INTO T_BD_STAFF VALUES (4, 2, 11, 1, 'A', 'C')");
            // Only department 10 itself counts, so Bob in child department 11 is not included.
            // Alice appears because self is included by default.
            Assert.Equal("Alice", Names(_service.GetContactsByOrgDept(_ctx, 1, 10)));
            // Excluding self leaves nobody in department 10.
            Assert.Empty(_service.GetContactsByOrgDept(_ctx, 1, 10, false));
            // Organisation 0 with department 11 and self excluded gives Bob alone.
            Assert.Equal("Bob", Names(_service.GetContactsByOrgDept(_ctx, 0, 11, false)));
            Assert.Empty(_service.GetContactsByOrgDept(_ctx, 2, 11));
        }

        [Fact]
        public void GetUserName_NameOrEmpty()
        {
            Assert.Equal("Bob", _service.GetUserName(_ctx, 2));
            // An unknown user id gives an empty string.
            Assert.Equal("", _service.GetUserName(_ctx, 99));
        }

        [Fact]
        public void SaveCRMActivity_Id0CreatesAndAnotherIdUpdatesThatRow()
        {
            var service = new CRMMobileService();
            // The saved activity's FORGID comes from the current organisation, set to 5 here.
            _ctx.CurrentOrganizationInfo.ID = 5;
            // A minimal BD_Customer type with just an Id property is enough for the save to write
            // customer 7.
            var customerType = new DynamicObjectType("BD_Customer");
            customerType.Properties.Add(new DynamicProperty("Id", 0));
            var activity = new CRMActivityInfo { Name = "Visit", ActivityType = 3, ActivityImportantLevel = 2, ActivityCustomer = new DynamicObject(customerType) { ["Id"] = 7L },
                ActivityStatus = "A", ActivityStartTime = DateTime.Today, ActivityEndTime = DateTime.Today, IsAlertFlat = true, PreDays = 2, PreType = "D" };
            // Joins every activity row into one string. A null activity type prints as '-'.
            string Row() => TestHost.Scalar<string>(_ctx, "SELECT GROUP_CONCAT(FID || ' ' || FNAME || ' ' || IFNULL(FACTIVITYTYPE, '-') || ' ' || FESSENTIALITY || ' ' || FCUSTOMERID || ' ' || FORGID || ' ' || FALERTFLAT || ' ' || FPREDAYS) FROM T_CRM_ACTIVITY");

            // An Id of 0 creates the row. The new Id is read back from the saved entity and
            // assigned to the activity, so the next save targets that row.
            activity.Id = Convert.ToInt64(service.SaveCRMActivity(_ctx, activity).SuccessDataEnity[0]["Id"]);
            Assert.Equal("1 Visit 3 2 7 5 1 2", Row());

            activity.Name = "Call";
            // The update writes the null type too. The same row 1 now reads Call with '-', and no
            // second row appears.
            activity.ActivityType = null;
            Assert.True(service.SaveCRMActivity(_ctx, activity).IsSuccess);
            Assert.Equal("1 Call - 2 7 5 1 2", Row());
        }
    }
}
