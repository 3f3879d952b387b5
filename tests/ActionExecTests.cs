/*
 * Exercises the action execution cycle on a fresh install per test. Each test seeds rows with the
 * parameterized Insert helper, optionally queues action ids, runs one or more cycles, then reads
 * back the newest tblActionExec status, record fields and log files. The constructor opens a
 * session on a new TestInstall and Dispose tears it down, so every xUnit test gets its own data.
 * Ticket, task and approval kinds stay Running until the test closes their records with SetAll and
 * runs another cycle, which is why most tests cycle twice.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MqCenCore;
using MqCenX20;
using MqHRITActionExec;
using MqUtilsNET;
using VNDBUtils;
using Xunit;
using S = MqCenCore.VNAction.ExecutionStatus;

namespace Tests
{
    /// <summary>
    /// 003's action cycle, its seven action kinds (the mail sink and directory of
    /// scripts/action-hosts.sh), the legacy app's entry points through examples/, and the rules.
    /// </summary>
    public sealed class ActionExecTests : IDisposable
    {
        private readonly TestInstall _install = new TestInstall();
        private readonly MqCensusSessionCore _session;

        public ActionExecTests()
        {
            _session = _install.Open();
        }

        public void Dispose()
        {
            _install.Dispose();
        }

        private VNDataStore Db(string name)
        {
            return _session.DataStoreByName(name);
        }

        private static int Insert(VNDataStore db, string table, params object[] pairs)
        {
            int n = pairs.Length / 2;
            // Arguments alternate column and value, and a trailing odd element is dropped by n =
            // Length / 2. For example, ("Name", "X", "Status", 5) becomes INSERT INTO [t] ([Name],
            // [Status]) VALUES (@p0, @p1) with values X and 5. The result of db.Insert is used by
            // callers as the new row id.
            return db.Insert("INSERT INTO [" + table + "] (" + string.Join(", ", Enumerable.Range(0, n).Select(i => "[" + pairs[2 * i] + "]")) + ") VALUES (" + string.Join(", ", Enumerable.Range(0, n).Select(i => "@p" + i)) + ")", Enumerable.Range(0, n).Select(i => pairs[2 * i + 1]).ToArray());
        }

        private int Action(int type, int eventType, int employee, params object[] more)
        {
            // Every action is named after its type and carries its type, event type and employee;
            // extra column/value pairs are appended to these.
            return Insert(Db("action"), "tblDts", new object[] { "Name", "Action " + type, "Action_Type", type, "Event_Type", eventType, "Employee_ID", employee }.Concat(more).ToArray());
        }

        private void Queue(params int[] ids)
        {
            new ExecutableActions(_session).AddToBeExecuted(ids);
        }

        private void Cycle()
        {
            new MqHRITActionExec.MqHRITActionExec().ExecuteActions(_session);
        }

        private S? Status(int action)
        {
            // Newest execution row first, so a re-run action reports its latest status; the result
            // is null when the action was never queued.
            object s = Db("action").ExecuteScalar("SELECT [nStatus] FROM [tblActionExec] WHERE [nActionID] = @p0 ORDER BY [nID] DESC", action);
            return s == null ? (S?)null : (S)Convert.ToInt32(s);
        }

        private object Field(string db, int id, string column)
        {
            object v = Db(db).ExecuteScalar("SELECT [" + column + "] FROM [tblDts] WHERE [nID] = @p0", id);
            // SQLite integers come back as long and are narrowed to int so they compare equal to
            // boxed int literals in Assert.Equal; DBNull becomes null.
            return v is DBNull ? null : v is long l ? (object)(int)l : v;
        }

        private void SetAll(string db, string status)
        {
            Db(db).Execute("UPDATE [tblDts] SET [Status] = @p0", status);
        }

        private void Job(string table, int employee, int position, int title, int dept, int unit, int status)
        {
            // Only status 3 gets an end date and time, set to yesterday so the job counts as
            // already ended; every other status leaves them empty.
            DateTime? end = status == 3 ? DateTime.Now.AddDays(-1) : (DateTime?)null;
            Insert(Db("users"), table, "nID", employee, "Job_Position", position, "Job_Title", title, "Department", dept, "Unit", unit, "Employment_Status", status, "End_Date", end, "End_Time", end);
        }

        private int Resource(int? status, int employee, int role, int linkedAction = 0)
        {
            // Status may be null, which the provisioning tests use for a resource not yet set.
            int id = Insert(Db("asset"), "tblDts", "Name", "Resource", "Status", status, "nUsageType", 1, "tShowInSummary", "-1");
            Insert(Db("asset"), "tblEmpRes", "nEmpID", employee, "nResID", id, "nRoleID", role);
            // The link row ties the resource to an action, so the cycle can change the resource's
            // status when that action completes.
            if (linkedAction > 0)
                Insert(Db("asset"), "tblActRes", "nActID", linkedAction, "nResID", id, "nResStatus", 5);
            return id;
        }

        [Fact]
        public void Cycle_EndedOnlyJob_QueuesDeprovisioningAndTerminatesAccount()
        {
            Insert(Db("users"), "tblDts", "nID", 1, "Name", "Ann");
            Job("tblUser", 1, 100, 200, 300, 400, 3);
            int bye = Action(2, 2, 1, "Command", "/bin/echo", "Arguments", "bye-ann");
            // Queued by the cycle like the first action, but its start date is tomorrow, so it
            // must stay NotStarted.
            int later = Action(2, 2, 1, "Command", "/bin/echo", "Earliest_Start_Date", DateTime.Now.AddDays(1));
            // Event type 1 is not picked up for an employee whose only job has ended, so no
            // execution row exists.
            int hire = Action(2, 1, 1, "Command", "/bin/echo");
            // The second cycle proves the completed action is not run again; the count check below
            // expects exactly one row.
            Cycle();
            Cycle();
            Assert.Equal(3, Field("users", 1, "Status"));
            Assert.Equal(S.Complete, Status(bye));
            Assert.Equal(S.NotStarted, Status(later));
            Assert.Null(Status(hire));
            Assert.Equal(1L, Db("action").ExecuteScalar("SELECT COUNT(*) FROM [tblActionExec] WHERE [nActionID] = @p0", bye));
            string log = File.ReadAllText(MqEventLog.LogFile);
            Assert.Contains("bye-ann", log);
            // The log is expected to hold an Error entry whose stack trace passes through
            // SetStatusForTerminatedEmployeeJobs, yet the cycle still reaches its end marker.
            Assert.Matches(@"Error\t[^\n]*\n(\s+at [^\n]*\n)*\s+at MqHRITActionExec\.MqHRITActionExec\.SetStatusForTerminatedEmployeeJobs", log);
            Assert.Contains("ExecuteActions End", log);
        }

        [Fact]
        public void EachActionKind_DoesItsWork()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vn-hosts-" + Guid.NewGuid().ToString("N"));
            int smtp = TestInstall.FreePort(), ldap = TestInstall.FreePort();
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "accounts.ldif"), "dn: cn=jdoe,dc=example,dc=org\nobjectClass: user\ncn: jdoe\nsn: Doe\ninstanceType: 4\nobjectCategory: cn=Person,dc=example,dc=org\nnTSecurityDescriptor:: AA==\nuserAccountControl: 512\n");
            // Starts the mail sink and the directory server from scripts/action-hosts.sh on two
            // free ports, seeded with the LDIF account.
            Hosts("start " + dir + " " + smtp + " " + ldap);
            try
            {
                // Config record 1600 gets the mail sink port, and record 1601 gets the directory
                // port, bind account and base.
                Db("config").Execute("UPDATE [tblDts] SET [Port] = @p0 WHERE [nID] = 1600", smtp);
                Db("config").Execute("UPDATE [tblDts] SET [Port] = @p0, [Username] = 'cn=admin,dc=example,dc=org', [Password] = 'admin', [Domain] = 'dc=example,dc=org' WHERE [nID] = 1601", ldap);
                int[] ids = { Action(1, 1, 5), Action(2, 1, 5, "Command", "/bin/echo", "Arguments", "kind-two"), Action(3, 1, 5), Action(4, 1, 5), Action(5, 1, 5, "Email_To", "ann@example.org", "Description", "Welcome aboard"), Action(6, 1, 5, "Approvers", "boss, hr"), Action(7, 1, 5, "AD_Account", "jdoe", "AD_Task", "Disable") };
                Queue(ids);
                Cycle();
                // Types 1, 3, 4 and 6 open a record elsewhere and wait on it; the command, mail
                // and directory kinds finish within the first cycle.
                Assert.Equal(new S?[] { S.Running, S.Complete, S.Running, S.Running, S.Complete, S.Running, S.Complete }, ids.Select(Status).ToArray());
                foreach (var (action, db) in new[] { (ids[0], "changes"), (ids[2], "helpdesk"), (ids[3], "tasks") })
                {
                    // The execution row keeps the id of the record the action opened in the
                    // changes, helpdesk or tasks store.
                    object ticket = Db("action").ExecuteScalar("SELECT [nTicketID] FROM [tblActionExec] WHERE [nActionID] = @p0", action);
                    Assert.Equal("Open", Field(db, Convert.ToInt32(ticket), "Status"));
                }
                // The Approvers list holds two comma-separated names, so two Pending approval rows
                // are expected.
                Assert.Equal(2L, Db("approvals").ExecuteScalar("SELECT COUNT(*) FROM [tblDts] WHERE [Status] = 'Pending'"));
                Assert.Contains("kind-two", File.ReadAllText(MqEventLog.LogFile));
                // Single() requires exactly one delivered message in the sink's maildir.
                string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "mail", "new")).Single());
                Assert.Contains("To: ann@example.org", mail);
                Assert.Contains("Welcome aboard", mail);
                using (DirectoryEntry root = new DirectoryEntry("LDAP://127.0.0.1:" + ldap + "/dc=example,dc=org", "cn=admin,dc=example,dc=org", "admin", AuthenticationTypes.None))
                    Assert.Equal("514", Convert.ToString(new DirectorySearcher(root, "(cn=jdoe)").FindOne().Properties["userAccountControl"][0]));
                SetAll("changes", "Closed");
                SetAll("helpdesk", "Closed");
                SetAll("tasks", "Done");
                SetAll("approvals", "Approved");
                Cycle();
                Assert.All(ids, id => Assert.Equal(S.Complete, Status(id)));
                string day = Path.Combine(_install.Root, "ActionExecLogs", DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + ".log");
                // Eleven lines fits seven actions logged in the first cycle plus the four left
                // Running that finish in the second.
                Assert.Equal(11, File.ReadAllLines(day).Count(l => l.Contains("Action #")));
            }
            finally
            {
                // Stopping the hosts and deleting the directory run even when an assertion fails,
                // so no processes or files outlive the test.
                Hosts("stop " + dir);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Examples_QueueActionsThroughTheEntryPoints()
        {
            int mine = Action(4, 2, 3);
            int other = Action(4, 1, 3);
            int linked = Action(2, 2, 0);
            // The resource belongs to employee 3 with status 4 and is linked to the third action.
            int res = Resource(4, 3, 0, linked);
            // Only the event-type-2 action of employee 3 should be queued; the event-type-1 one
            // stays without an execution row.
            _install.Run("Examples.exe", "actions-add 3 deprovisioning");
            Assert.Equal(S.NotStarted, Status(mine));
            Assert.Null(Status(other));
            // Queuing by resource picks up the linked action, and the resource status is expected
            // to become 9.
            _install.Run("Examples.exe", "actions-add-by-resource " + res + " 5");
            Assert.Equal(S.NotStarted, Status(linked));
            Assert.Equal(9, Field("asset", res, "Status"));
        }

        [Fact]
        public void LogAction_AppendsToTheDaysFile()
        {
            MqLogToFile log = new MqLogToFile(new CMqCenApp { ServerLocation = _install.Root });
            log.LogAction("first line");
            log.LogAction("second line");
            DateTime d = DateTime.Now;
            // Newlines are turned into spaces so the single-line pattern can span both entries,
            // and it requires more text between the two lines. The file name uses unpadded day,
            // month and year, as in 5_3_<year>.log.
            Assert.Matches(@"first line\s+\S.*second line", File.ReadAllText(Path.Combine(_install.Root, "ActionExecLogs", d.Day + "_" + d.Month + "_" + d.Year + ".log")).Replace('\n', ' '));
        }

        [Fact]
        public void ChainedAction_StartsOnceItsPredecessorIsComplete()
        {
            int manual = Action(4, 1, 6);
            // Waits on the manual task through Prev_Action, so it can only run after that task is
            // complete.
            int next = Action(2, 1, 6, "Command", "/bin/true", "Prev_Action", manual);
            // Points at an action id that does not exist, so it never becomes ready.
            int orphan = Action(2, 1, 6, "Command", "/bin/true", "Prev_Action", 999);
            Queue(manual, next, orphan);
            Cycle();
            Assert.Equal(new S?[] { S.Running, S.NotStarted, S.NotStarted }, new[] { manual, next, orphan }.Select(Status).ToArray());
            SetAll("tasks", "Done");
            Cycle();
            // Once the task is Done, the second cycle completes it and then runs its follower in
            // the same cycle; the orphan still waits.
            Assert.Equal(new S?[] { S.Complete, S.Complete, S.NotStarted }, new[] { manual, next, orphan }.Select(Status).ToArray());
        }

        [Fact]
        public void ProvisioningStatus_WaitsForHiringApprovalsAndActions()
        {
            // The resource of an employee with no pending actions is given status 4 by the first
            // cycle.
            int plain = Resource(null, 7, 0);
            // A pending hiring approval for employee 8 holds back that employee's resource until
            // the approval is granted.
            Queue(Action(6, 1, 8, "Approvers", "boss"));
            int hired = Resource(null, 8, 0);
            int task = Action(4, 2, 7);
            // A status-9 resource linked to the task keeps that status until the task is Done, and
            // then moves to 5.
            int leaving = Resource(9, 7, 0, task);
            Queue(task);
            Cycle();
            Assert.Equal(new object[] { 4, null, 9 }, new[] { plain, hired, leaving }.Select(r => Field("asset", r, "Status")).ToArray());
            SetAll("approvals", "Approved");
            SetAll("tasks", "Done");
            Cycle();
            Assert.Equal(new object[] { 4, 4, 5 }, new[] { plain, hired, leaving }.Select(r => Field("asset", r, "Status")).ToArray());
        }

        [Fact]
        public void EndedJob_WithAnotherActiveJob_KeepsTheSharedRolesAndTheAccount()
        {
            Insert(Db("users"), "tblDts", "nID", 9, "Name", "Bo");
            MultipleEmployments();
            Job("tblUser_Employment", 9, 101, 201, 301, 401, 3);
            Job("tblUser_Employment", 9, 102, 202, 301, 401, 1);
            // Each resource is keyed by a role from the two jobs and is linked to its own command
            // action. Roles 101 and 201 belong only to the ended job, 301 is the department the
            // two jobs share, and 102 belongs to the active job.
            int[] res = new[] { 101, 201, 301, 102 }.Select(role => Resource(null, 9, role, Action(2, 2, 0, "Command", "/bin/true"))).ToArray();
            Cycle();
            // Only the roles unique to the ended job get 5; the shared department and the active
            // job's role stay at 4.
            Assert.Equal(new object[] { 5, 5, 4, 4 }, res.Select(r => Field("asset", r, "Status")).ToArray());
            // The employee still has an active job, so the account status is not set.
            Assert.Null(Field("users", 9, "Status"));
        }

        [Fact]
        public void JobTable_FollowsMultipleEmploymentsSetting()
        {
            Insert(Db("users"), "tblDts", "nID", 11, "Name", "Cy");
            Job("tblUser_Employment", 11, 100, 200, 300, 400, 3);
            Cycle();
            // With the setting off, the cycle reads jobs from tblUser, so this ended job in
            // tblUser_Employment is ignored.
            Assert.Null(Field("users", 11, "Status"));
            MultipleEmployments();
            Cycle();
            Assert.Equal(3, Field("users", 11, "Status"));
        }

        [Fact]
        public void TestMode_OnlyLogsTheActions()
        {
            // Setting the execution mode to 1 makes the cycle mark actions complete without
            // running them; the command's output must be missing from the event log.
            Db("config").Execute("UPDATE [tblDts] SET [Value] = '1' WHERE [nID] = @p0", (int)ConfigurationItemManager.Setting.ACTION_EXEC_MODE);
            int command = Action(2, 1, 4, "Command", "/bin/echo", "Arguments", "test-mode-ran");
            Queue(command);
            Cycle();
            Assert.Equal(S.Complete, Status(command));
            Assert.DoesNotContain("test-mode-ran", File.ReadAllText(MqEventLog.LogFile));
        }

        private void MultipleEmployments()
        {
            Db("config").Execute("UPDATE [tblDts] SET [Value] = '1' WHERE [nID] = @p0", (int)ConfigurationItemManager.Setting.MULTIPLE_EMPLOYMENTS_ENABLED);
        }

        private static void Hosts(string args)
        {
            TestInstall.Script("action-hosts.sh", args);
        }
    }
}
