/*
 * Seeds organisations, departments, posts, users, employees, staff and customer F8 list rows
 * through Insert, then calls the sign-in, F8 list, contact, organisation and department methods of
 * MobileService and prints each result. User ids 100001 to 100003 point through FLINKOBJECT to
 * employees 1 to 3, whose staff rows carry the department and post, so the contact searches find
 * users by post, phone or department. The CRM part saves one activity twice on a context with
 * organisation 1: the first save creates it and returns its id, and the second save uses that id
 * to change the same record.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.Mobile;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Mobile.App.Core;
using Kingdee.BOS.Mobile.BusinessEntity.DataEntity;
using Kingdee.BOS.Orm.DataEntity;

namespace Example
{
    /// <summary>Sign-in, customer F8 lists, contacts, organisations and CRM activities.</summary>
    internal static class ContactJobs
    {
        /// <summary>Inserts (or replaces) rows whose values are bound in order.</summary>
        private static void Insert(Context ctx, string table, string columns, params object[][] rows)
        {
            // One statement per row array; each array must have as many values as the column list
            // has names. With no rows, nothing runs.
            foreach (var row in rows)
            {
                // Every value is bound as a string parameter @p0, @p1 and so on, in column order;
                // a row { 1, "100", "C", "A" } gives "VALUES (@p0, @p1, @p2, @p3)". Rows that
                // clash on a unique key are replaced instead of raising an error.
                DBUtils.Execute(ctx, $"INSERT OR REPLACE INTO {table} ({columns}) VALUES ({string.Join(", ", row.Select((v, i) => "@p" + i))})",
                    row.Select((v, i) => new SqlParam("@p" + i, KDDbType.String, v)).ToArray());
            }
        }

        public static void Run(Context ctx)
        {
            // Two organisations with departments (Sales > Sales East, Support), one without; Alice, Bob and Carol are employees.
            Insert(ctx, "T_ORG_ORGANIZATIONS", "FORGID, FNUMBER, FDOCUMENTSTATUS, FFORBIDSTATUS", new object[] { 1, "100", "C", "A" }, new object[] { 2, "200", "C", "A" }, new object[] { 3, "300", "C", "A" });
            Insert(ctx, "T_ORG_ORGANIZATIONS_L", "FORGID, FLOCALEID, FNAME", new object[] { 1, 2052, "Head office" }, new object[] { 2, 2052, "Branch" }, new object[] { 3, 2052, "Holding" });
            // FLEVELCODE holds the path of ids from the top, so ".10.11." puts department 11 under
            // 10; FPARENTID 0 marks a top department. Organisation 3 gets no department.
            Insert(ctx, "T_BD_DEPARTMENT", "FDEPTID, FNUMBER, FUSEORGID, FPARENTID, FLEVELCODE, FFORBIDSTATUS, FDOCUMENTSTATUS",
                new object[] { 10, "D10", 1, 0, ".10.", "A", "C" }, new object[] { 11, "D11", 1, 10, ".10.11.", "A", "C" }, new object[] { 20, "D20", 2, 0, ".20.", "A", "C" });
            Insert(ctx, "T_BD_DEPARTMENT_L", "FDEPTID, FLOCALEID, FNAME", new object[] { 10, 2052, "Sales" }, new object[] { 11, 2052, "Sales East" }, new object[] { 20, 2052, "Support" });
            Insert(ctx, "T_ORG_POST", "FPOSTID, FFORBIDSTATUS, FDOCUMENTSTATUS", new object[] { 1, "A", "C" }, new object[] { 2, "A", "C" });
            Insert(ctx, "T_ORG_POST_L", "FPOSTID, FLOCALEID, FNAME", new object[] { 1, 2052, "Manager" }, new object[] { 2, 2052, "Clerk" });
            string[] names = { "Alice", "Bob", "Carol" };
            int[] depts = { 10, 11, 20 };
            // For i = 1..3: user 100000 + i with a lower-case account and phone "1380000000" + i
            // (i = 1 gives 13800000001), FLINKOBJECT i linking to employee and staff i, department
            // 10, 11 or 20, and post 1 for the first user, 2 for the others.
            for (int i = 1; i <= 3; i++)
            {
                Insert(ctx, "T_SEC_USER", "FUSERID, FUSERACCOUNT, FNAME, FPHONE, FFORBIDSTATUS, FUSERTYPE, FLINKOBJECT",
                    new object[] { 100000 + i, names[i - 1].ToLowerInvariant(), names[i - 1], "1380000000" + i, "A", "1", i });
                Insert(ctx, "T_HR_EMPINFO", "FID, FPERSONID, FFORBIDSTATUS, FDOCUMENTSTATUS", new object[] { i, i, "A", "C" });
                Insert(ctx, "T_HR_EMPINFO_L", "FID, FLOCALEID, FNAME", new object[] { i, 2052, names[i - 1] + " Smith" });
                Insert(ctx, "T_BD_STAFF", "FSTAFFID, FEMPINFOID, FDEPTID, FPOSTID, FFORBIDSTATUS, FDOCUMENTSTATUS", new object[] { i, i, depts[i - 1], i == 1 ? 1 : 2, "A", "C" });
                Insert(ctx, "T_BD_STAFFPOSTINFO", "FSTAFFID, FISFIRSTPOST", new object[] { i, "1" });
            }
            // Two F8 lists for the same customer object: F1 marked as system list, F2 marked as
            // default.
            Insert(ctx, "T_MOB_CUSTF8LIST", "FID, FOBJECTTYPEID, FMOBILEOBJECTTYPEID, FMODIFIERID, FMODIFYDATE, FISDEFAULT, FCLASSNAME, FISSYS",
                new object[] { "F1", "BD_Customer", "MOB_Customer", 100001, "2026-01-01", 0, "CustomerList", "1" },
                new object[] { "F2", "BD_Customer", "MOB_CustomerMine", 100001, "2026-02-01", 1, "MyCustomerList", "0" });

            var service = new MobileService();
            // The user id is the one in ctx, so the signed-in row belongs to the current user.
            Program.Print("SaveSignInInfo(Alice at Main St 1)", service.SaveSignInInfo(ctx, new SignInInfo { UserId = 100001, Latitude = 22.54m, Longitude = 114.06m, Address = "Main St 1", SignInTime = DateTime.Now }).IsSuccess);
            Console.WriteLine("  T_MOB_SIGNININFO: " + DBUtils.ExecuteScalar(ctx, "SELECT FUSERID || ' ' || FADDRESS FROM T_MOB_SIGNININFO", ""));

            Program.Print("GetCustF8List()", service.GetCustF8List(ctx, null).Select(r => r["FID"]));
            // A single head-entity filter; GetCustF8List is called again with it after the
            // null-filter call.
            var filter = new OQLFilter { new OQLFilterHeadEntityItem { FilterString = "FISSYS = '1'" } };
            Program.Print("GetCustF8List(FISSYS = '1')", service.GetCustF8List(ctx, filter).Select(r => r["FID"]));
            // The entity type comes from the F8 list metadata, so the objects built below carry
            // its fields.
            var type = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MOB_CustF8List").BusinessInfo.GetDynamicObjectType();
            // MobileObjectTypeId is "MOB_" plus the class name ("NewList" gives "MOB_NewList");
            // the modifier is the current user and IsDefault is 0.
            DynamicObject F8(string id, string status, string className) => new DynamicObject(type)
            {
                ["Id"] = id, ["Status"] = status, ["ObjectTypeId_Id"] = "BD_Customer", ["MobileObjectTypeId_Id"] = "MOB_" + className,
                ["ModifierId_Id"] = ctx.UserId, ["ModifyDate"] = DateTime.Now, ["ClassName"] = className, ["IsDefault"] = 0
            };
            // The first array holds the objects to save with status "1" for F3 and "2" for F2; the
            // second names the ids to delete.
            service.SaveCustF8List(ctx, new[] { F8("F3", "1", "NewList"), F8("F2", "2", "RenamedList") }, new[] { "F1" });
            Program.Print("SaveCustF8List(insert F3, update F2, delete F1)", service.GetCustF8List(ctx, null).Select(r => r["FID"] + " " + r["FCLASSNAME"]));

            // User ids are passed as strings.
            Program.Print("GetSelectContactRelatedInfo(Alice, Bob)", service.GetSelectContactRelatedInfo(ctx, new[] { "100001", "100002" }));
            Program.Print("GetSelectContactRelatedInfoByOrdDept(Alice, Bob; org 1, dept 11)", service.GetSelectContactRelatedInfoByOrdDept(ctx, new[] { "100001", "100002" }, 1, 11));
            Program.Print("GetOrganizationsThatExistDepartments", service.GetOrganizationsThatExistDepartments(ctx));
            Program.Print("GetDepartmentsByOrgId(1)", service.GetDepartmentsByOrgId(ctx, 1));
            Program.Print("GetDepartmentsByOrgId(1, parent 10)", service.GetDepartmentsByOrgId(ctx, 1, 10));
            // Department 11 was seeded with level code ".10.11.".
            Program.Print("GetDepartmentLevelCode(11)", service.GetDepartmentLevelCode(ctx, 11));

            Func<DynamicObject[], object> Names = users => users.Select(u => u["Name"]);
            Program.Print("SearchContacts(\"Clerk\")", Names(service.SearchContacts(ctx, "Clerk")));
            // The number is the current user's own phone, so includeSelf decides whether that user
            // can appear.
            Program.Print("SearchContacts(\"13800000001\", includeSelf)", Names(service.SearchContacts(ctx, "13800000001", includeSelf: true)));
            // A query made of the "@UserSelectRecord" prefix followed by comma-separated user ids.
            Program.Print("SearchContacts(\"@UserSelectRecord100002,100003\")", Names(service.SearchContacts(ctx, "@UserSelectRecord100002,100003")));
            Program.Print("SearchContacts(\"\", 2nd page of 1)", Names(service.SearchContacts(ctx, "", 1, 1)));
            Program.Print("SearchContactsByDept(\"\", org 1, dept 10)", Names(service.SearchContactsByDept(ctx, "", 0, 10, 2052, true, 1, 10)));
            Program.Print("GetContactsByOrgDept(org 1, dept 10)", Names(service.GetContactsByOrgDept(ctx, 1, 10)));
            Program.Print("GetContactsByOrgDept(org 1, dept 10, not self)", Names(service.GetContactsByOrgDept(ctx, 1, 10, false)));
            Program.Print("GetUserName(100002)", service.GetUserName(ctx, 100002));

            var crm = new CRMMobileService();
            // The nested initializer sets ID on the CurrentOrganizationInfo object the new Context
            // already holds; it does not create one.
            var crmCtx = new Context { DBId = ctx.DBId, UserId = ctx.UserId, CurrentOrganizationInfo = { ID = 1 } };
            // Reads all activity rows on each call, so each print shows the table after the save
            // before it.
            Func<object> Activities = () => DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FNAME, FACTIVITYTYPE, FCUSTOMERID, FORGID FROM T_CRM_ACTIVITY");
            // Id is left at 0, which marks a new activity; type 1 and customer 7 are given as ids.
            var activity = new CRMActivityInfo { Name = "Visit", ActivityType = 1, ActivityCustomer = 7, ActivityStatus = "A", ActivityStartTime = DateTime.Today, ActivityEndTime = DateTime.Today.AddHours(2) };
            // The id of the first saved entity is kept on the same info object, so the second save
            // targets that record.
            activity.Id = Convert.ToInt64(crm.SaveCRMActivity(crmCtx, activity).SuccessDataEnity[0]["Id"]);
            Program.Print("SaveCRMActivity(new: Visit, type 1, customer 7)", Activities());
            activity.Name = "Visit again";
            // Setting the type to null is how the second save clears it.
            activity.ActivityType = null;
            crm.SaveCRMActivity(crmCtx, activity);
            Program.Print("SaveCRMActivity(existing: renamed, type cleared)", Activities());
        }
    }
}
