/*
 * Runs each maintenance step of the service through ServiceTasksExecuter on a fresh test install
 * seeded only with that step's data. The static helpers insert and read rows through parameterized
 * SQL, set a task's Run_Now flag in project 1 and run every task at once. Most tests run once
 * before marking a task due, to show the step waits for its flag, then again after, and some run
 * twice more to show the result does not change on repeat.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using MqCenCore;
using RalmeVik;
using VNDBUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service's maintenance steps, each through ServiceTasksExecuter on an install where only it has work.
    /// </summary>
    public class MaintenanceTests
    {
        internal static VNDataStore Store(MqCensusSessionCore s, int project) => s.Projects.Get(project).DataStore(VNDataStore.DataStoreType.main);

        internal static int Insert(VNDataStore ds, string table, string columns, params object[] values) =>
            ds.Insert("INSERT INTO [" + table + "] (" + columns + ") VALUES (" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", values);

        /// <summary>
        /// Joins the first column of every row with commas; a NULL becomes an empty string, so no
        /// rows give "".
        /// </summary>
        internal static string Rows(VNDataStore ds, string sql, params object[] args) =>
            string.Join(",", ds.ExecuteQuery(sql, args).Tables[0].Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));

        /// <summary>
        /// Marks one task record in project 1 to run on the next pass; the task resets the flag
        /// itself after running.
        /// </summary>
        internal static void Due(MqCensusSessionCore s, ConfigurationItem.RecordIDs id) => Store(s, 1).Execute("UPDATE [tblDts] SET [Run_Now] = 1 WHERE [nID] = @p0", id);

        internal static void Run() => new ServiceTasksExecuter().ExecuteAll();

        [Fact]
        public void AssetsTakeTypeCostWarrantyEndAndDepreciatedValue()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                VNDataStore a = Store(s, 2);
                Insert(a, "tblAssetTypes", "[Name], [Cost]", "Laptop", 1000.0);
                DateTime bought = DateTime.Today.AddYears(-2);
                // No Cost is given, so it must come from the Laptop type; bought two years ago
                // with a four-year life, it should be worth about half of 1000.
                int half = Insert(a, "tblDts", "[Name], [Asset_Type], [Purchase_Date], [Warranty_Months], [Useful_Life_Years]", "L1", "Laptop", bought, 36, 4);
                // Ten years old with a three-year life, so it is fully written down to 0.
                int old = Insert(a, "tblDts", "[Name], [Asset_Type], [Cost], [Purchase_Date], [Useful_Life_Years]", "Old", "Laptop", 500.0, DateTime.Today.AddYears(-10), 3);
                // Purchased ten days ahead, so it keeps its full 300.
                int future = Insert(a, "tblDts", "[Name], [Cost], [Purchase_Date], [Useful_Life_Years]", "New", 300.0, DateTime.Today.AddDays(10), 5);
                string values = "SELECT [Cost] || '/' || IFNULL([Current_Value], '-') FROM [tblDts] ORDER BY [nID]";

                Run();
                // Before the depreciation task is due, the pass fills Cost and the warranty end
                // but leaves Current_Value NULL.
                Assert.Equal("1000.0/-,500.0/-,300.0/-", Rows(a, values));
                Assert.Equal(bought.AddMonths(36), Convert.ToDateTime(a.ExecuteScalar("SELECT [Warranty_End_Date] FROM [tblDts] WHERE [nID] = @p0", half)));

                Due(s, ConfigurationItem.RecordIDs.DailyDepreciation);
                Run();
                // 1000 at half its life gives 500; the range allows for the day count between the
                // two dates.
                Assert.InRange(Convert.ToDouble(a.ExecuteScalar("SELECT [Current_Value] FROM [tblDts] WHERE [nID] = @p0", half)), 495, 505);
                Assert.Equal("0,300", Rows(a, "SELECT [Current_Value] FROM [tblDts] WHERE [nID] IN (@p0, @p1) ORDER BY [nID]", old, future));
                // Record 106 must have its Run_Now cleared and a Last_Run stamped after the due
                // run.
                Assert.Equal("0", Rows(Store(s, 1), "SELECT [Run_Now] FROM [tblDts] WHERE [nID] = 106 AND [Last_Run] IS NOT NULL"));

                // With the type cost changed and every value set to 1, an undue run must neither
                // re-derive Cost nor recompute the values.
                a.Execute("UPDATE [tblAssetTypes] SET [Cost] = 2000");
                a.Execute("UPDATE [tblDts] SET [Current_Value] = 1");
                Run();
                Assert.Equal("1000.0/1.0,500.0/1.0,300.0/1.0", Rows(a, values));
            }
        }

        [Fact]
        public void ReconcileAllocatesInstancesAsFarAsTheyLastAndReleasesStaleOnes()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                VNDataStore sw = Store(s, 3);
                // Three installations of the Office type; PC4 has no type and must never be
                // allocated.
                int[] inst = new[] { "PC1", "PC2", "PC3" }.Select(n => Insert(sw, "tblDts", "[Name], [Asset_Type]", n, "Office")).ToArray();
                Insert(sw, "tblDts", "[Name]", "PC4");
                int seat1 = Insert(sw, "tblAssetInstances", "[Name], [Asset_Type]", "Seat 1", "Office");
                int seat2 = Insert(sw, "tblAssetInstances", "[Name], [Asset_Type]", "Seat 2", "Office");
                // A stale allocation to installation 99, which does not exist.
                Insert(sw, "tblAllocations", "[Asset_Instance], [Installation]", seat2, 99);
                string allocations = "SELECT [Asset_Instance] || ':' || [Installation] FROM [tblAllocations] ORDER BY [Asset_Instance]";
                ServiceTasksExecuter executer = new ServiceTasksExecuter();

                // Without the due flag the reconcile returns true but changes nothing, so the
                // stale row is still there.
                Assert.True(executer.ReconcileInstallations(s));
                Assert.Equal(seat2 + ":99", Rows(sw, allocations));

                Due(s, ConfigurationItem.RecordIDs.DailyReconcileInstasWithAssets);
                Assert.True(executer.ReconcileInstallations(s));
                // The stale allocation is released and the two seats go to PC1 and PC2; PC3 stays
                // unallocated because no seat is left.
                Assert.Equal(seat1 + ":" + inst[0] + "," + seat2 + ":" + inst[1], Rows(sw, allocations));

                sw.Execute("DELETE FROM [tblDts] WHERE [nID] = @p0", inst[0]);
                // Run twice to show the result is stable: seat 1 passes from the deleted PC1 to
                // PC3 and seat 2 keeps PC2.
                for (int i = 0; i < 2; i++)
                {
                    Due(s, ConfigurationItem.RecordIDs.DailyReconcileInstasWithAssets);
                    Assert.True(executer.ReconcileInstallations(s));
                    Assert.Equal(seat1 + ":" + inst[2] + "," + seat2 + ":" + inst[1], Rows(sw, allocations));
                }
            }
        }

        [Fact]
        public void MaintenanceTasksOfAnOrganizationalUnitMarkItsAssetsWhenDue()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                VNDataStore a = Store(s, 2);
                // A 30-day check for Laptops of organization 1 only.
                Insert(a, "tblMaintenanceTasks", "[Name], [Organization], [Asset_Type], [Interval_Days]", "Laptop check", 1, "Laptop", 30);
                int laptop = Insert(a, "tblDts", "[Name], [Organization], [Asset_Type]", "L1", 1, "Laptop");
                Insert(a, "tblDts", "[Name], [Organization], [Asset_Type]", "P1", 1, "Phone");
                Insert(a, "tblDts", "[Name], [Organization], [Asset_Type]", "L2", 2, "Laptop");
                string marked = "SELECT [nID] FROM [tblDts] WHERE [Maintenance_Due] IS NOT NULL";

                Run();
                // Only L1 matches both organization and type; P1 has another type and L2 another
                // organization.
                Assert.Equal(laptop.ToString(), Rows(a, marked));
                a.Execute("UPDATE [tblDts] SET [Maintenance_Due] = NULL");
                Run();
                // Cleared by hand, the mark is not set again by a second pass.
                Assert.Equal("", Rows(a, marked));
            }
        }

        [Fact]
        public void FeesGetOneMoneyTransactionEach()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                VNDataStore fees = Store(s, 51), money = Store(s, MoneyTransactionMonitor.MONEY_PROJECT_ID);
                int lab = Insert(fees, "tblDts", "[Name], [Amount]", "Lab fee", 25.5);
                int trip = Insert(fees, "tblDts", "[Name], [Amount]", "Trip", 40.0);

                // A second pass must not create a second transaction for either fee.
                Run();
                Run();
                Assert.Equal("Lab fee:25.5:51:" + lab + ",Trip:40.0:51:" + trip, Rows(money, "SELECT [Name] || ':' || [Amount] || ':' || [Source_Project] || ':' || [Source_Record] FROM [tblDts] ORDER BY [nID]"));
                // Each fee's link points back to its transaction in the same order, so the links
                // run both ways.
                Assert.Equal(Rows(money, "SELECT [nID] FROM [tblDts] ORDER BY [nID]"), Rows(fees, "SELECT [Related_Money_Transaction] FROM [tblDts] ORDER BY [nID]"));
            }
        }

        [Fact]
        public void LocationsAreImportedIntoTheTreeOnce()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                // An existing top-level USA must be reused rather than duplicated.
                Insert(s.Census, "tblLocations", "[ShortName], [Level], [ParentID], [Status]", "USA", 1, 0, 1);
                // Levels are separated by " > "; the blank line is skipped and Canada becomes a
                // top-level entry.
                File.WriteAllLines(Path.Combine(install.Root, "DataExport", "Locations.txt"), new[] { "USA > Springfield > Lincoln High", "USA > Springfield > Central High", "", "Canada" });

                Run();
                Run();
                // The second pass adds nothing: each name appears once, under the parent shown
                // after the "<".
                Assert.Equal("USA<,Springfield<USA,Lincoln High<Springfield,Central High<Springfield,Canada<",
                    Rows(s.Census, "SELECT l.[ShortName] || '<' || IFNULL(p.[ShortName], '') FROM [tblLocations] l LEFT JOIN [tblLocations] p ON p.[nID] = l.[ParentID] ORDER BY l.[nID]"));
            }
        }

        [Fact]
        public void SampleDataIsRemovedOnlyOnRequestAndRealRecordsStay()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                VNDataStore a = Store(s, 2), u = Store(s, 8);
                Insert(a, "tblDts", "[Name], [Is_Sample_Data]", "Sample laptop", 1);
                Insert(a, "tblDts", "[Name]", "Real laptop");
                Insert(u, "tblDts", "[Name], [Is_Sample_Data]", "sample.user", 1);
                Insert(u, "tblDts", "[Name], [Is_Sample_Data]", "real.user", 0);

                // Without the due flag nothing is removed.
                Run();
                Assert.Equal("Sample laptop,Real laptop", Rows(a, "SELECT [Name] FROM [tblDts] ORDER BY [nID]"));
                Due(s, ConfigurationItem.RecordIDs.RemoveSampleData);
                Run();
                // The real laptop has a NULL sample flag and the real user a 0; both must survive
                // removal in projects 2 and 8.
                Assert.Equal("Real laptop", Rows(a, "SELECT [Name] FROM [tblDts]"));
                Assert.Equal("real.user", Rows(u, "SELECT [Name] FROM [tblDts]"));
                // Record 109 has its Run_Now cleared after the removal.
                Assert.Equal("0", Rows(Store(s, 1), "SELECT [Run_Now] FROM [tblDts] WHERE [nID] = 109"));
            }
        }

        [Fact]
        public void PendingWebViewsAreGeneratedAndUnmarked()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                VNDataStore c = s.Census;
                int assets = Insert(c, "tblWebViews", "[Name], [ProjectID], [Pending]", "Assets", 2, 1);
                int users = Insert(c, "tblWebViews", "[Name], [ProjectID], [Pending]", "Users", 8, 1);
                // The Users view already has a report, which must be kept and not duplicated.
                Insert(c, "tblReports", "[ViewID], [Name]", users, "Users report");
                // Not pending, so no report is generated for it.
                Insert(c, "tblWebViews", "[Name], [ProjectID], [Pending]", "Software", 3, 0);

                Run();
                Run();
                // The Assets report takes its view's name; the Users view keeps its existing
                // report name.
                Assert.Equal(assets + ":Assets," + users + ":Users report", Rows(c, "SELECT [ViewID] || ':' || [Name] FROM [tblReports] ORDER BY [ViewID]"));
                Assert.Equal("0,0,0", Rows(c, "SELECT [Pending] FROM [tblWebViews] ORDER BY [nID]"));
            }
        }

        [Fact]
        public void UsersNotImportedWithinTheDelayAreFlaggedAndSetToTheState()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                // Both records get a delay of 60 and the target state; the 61- and 59-minute ages
                // below bracket that delay.
                Store(s, 1).Execute("UPDATE [tblDts] SET [Value] = '60', [Change_the_Status_of_the_User_to] = @p0 WHERE [nID] IN (202, 108)", UserAccount.State.Inactive);
                VNDataStore u = Store(s, 8);
                string columns = "[Name], [ExternalID], [ExternalID_PowerSchool], [Last_Imported_Date], [State]";
                int gone = Insert(u, "tblDts", columns, "gone", "e1", null, DateTime.Now.AddMinutes(-61), 1);
                Insert(u, "tblDts", columns, "seen", "e2", null, DateTime.Now.AddMinutes(-59), 1);
                // Nine days unimported, but having the second external ID keeps it from being
                // flagged.
                Insert(u, "tblDts", columns, "powerschool", "e3", "p3", DateTime.Now.AddDays(-9), 1);
                // No external ID at all, so this user is never treated as imported and is never
                // flagged.
                Insert(u, "tblDts", columns, "manual", null, null, DateTime.Now.AddDays(-9), 1);
                string states = "SELECT [Name] || ':' || IFNULL([Needs_Attention_Not_Seen_Recently], 0) || ':' || [State] FROM [tblDts] ORDER BY [nID]";

                Run();
                // Before the status task is due, no user is flagged or changed.
                Assert.Equal("gone:0:1,seen:0:1,powerschool:0:1,manual:0:1", Rows(u, states));
                Due(s, ConfigurationItem.RecordIDs.UserChangeStatusTo);
                Run();
                // Only gone, past the delay and imported through the first external ID alone, is
                // flagged and has its State changed from 1 to 2.
                Assert.Equal("gone:1:2,seen:0:1,powerschool:0:1,manual:0:1", Rows(u, states));
                Assert.Equal("0", Rows(Store(s, 1), "SELECT [Run_Now] FROM [tblDts] WHERE [nID] = 108 AND [Last_Run] IS NOT NULL"));
            }
        }

        [Fact]
        public void KpiUpdateStaysBehindTheEditionAndCountsUsersAndAssets()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                int org = Insert(s.Census, "tblOrganizations", "[Name]", "District 1");
                // Two users in the new organization and one in the next ID, which has no
                // organization row.
                foreach (int o in new[] { org, org, org + 1 })
                    Insert(Store(s, 8), "tblDts", "[Organization]", o);
                Insert(Store(s, 2), "tblDts", "[Name], [Organization]", "L1", org);
                string kpis = "SELECT [Organization] || ':' || [Users] || ':' || [Assets] FROM [tblOrganizationKPIs]";

                Run();
                // The general pass writes no KPI rows; they appear only after UpdateKPIs is called
                // directly.
                Assert.Equal("", Rows(s.Census, kpis));
                s.Organizations.UpdateKPIs();
                // Two users and one asset are counted for the organization; no row appears for the
                // unlisted ID.
                Assert.Equal(org + ":2:1", Rows(s.Census, kpis));
            }
        }
    }
}
