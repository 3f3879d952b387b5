/*
 * Tests the RalmeVik service. ExecuteAll must run its steps in a fixed order and leave their
 * effects behind. The connector import task is checked for export and import conditions. A second
 * run must be refused while one is running, the steps must be skipped when the logon file is
 * missing, and mono-service must start and stop the service. Run, Store, Insert and Rows come from
 * MaintenanceTests; results are read from the event log and from the lines executables append to
 * standin-exe.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MqCenCore;
using MqUtilsNET;
using RalmeVik;
using VNDBUtils;
using Xunit;
using static Tests.MaintenanceTests;

namespace Tests
{
    /// <summary>
    /// The service RalmeVikService: its run through ExecuteAll, the rules the run rests on, and mono-service.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Lines appended here record which executables ran; tests count lines before a run and
        /// Skip that many afterwards.
        /// </summary>
        private static readonly string StandInLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin-exe.log");

        private static string Log() => File.Exists(MqEventLog.LogFile) ? File.ReadAllText(MqEventLog.LogFile) : "";

        private static string[] Tools() => File.Exists(StandInLog) ? File.ReadAllLines(StandInLog) : new string[0];

        /// <summary>
        /// Polls up to 600 times every 100 ms (about a minute), then asserts once more so a timeout
        /// fails with the message given.
        /// </summary>
        private static void Wait(Func<bool> done, string what)
        {
            for (int i = 0; i < 600 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done(), what);
        }

        [Fact]
        public void ExecuteAllRunsEveryStepOnASeededInstall()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                string data = Directory.CreateDirectory(Path.Combine(install.Root, "standin")).FullName;
                using (Process server = TestInstall.StandInServer(data, out int port))
                {
                    try
                    {
                        VNDataStore cfg = Store(s, 1);
                        string url = "http://127.0.0.1:" + port + "/";
                        // Points the Oauth2 public URL at the local server's "connect/" path so
                        // the token refresh step has somewhere to call.
                        cfg.Execute("UPDATE [tblDts] SET [Value] = @p0 WHERE [nID] = @p1", url + "connect/", Oauth2.PUBLIC_URL_RECORD);
                        cfg.Execute("UPDATE [tblDts] SET [Interval_Minutes] = 60 WHERE [nID] IN (104, 105)");
                        int google = Insert(cfg, "tblDts", "[Name], [Item_Type], [Entity_Type], [Source_System], [Enabled], [Interval_Minutes]", "Google", 4, 3, 4, 1, 60);
                        // One logon token expired yesterday and one expires tomorrow, and each has
                        // a view session, so the cleanup step must remove only "old".
                        int expired = Insert(s.Census, "tblLogons", "[LogonName], [Token], [dExpiration]", "old", "t1", DateTime.Now.AddDays(-1));
                        int current = Insert(s.Census, "tblLogons", "[LogonName], [Token], [dExpiration]", "new", "t2", DateTime.Now.AddDays(1));
                        foreach (int logon in new[] { expired, current })
                            Insert(s.Census, "tblViewSessions", "[LogonID], [ViewID], [VDName]", logon, 1, "vd");
                        int tools = Tools().Length;

                        Run();
                        string log = Log();
                        string[] steps = { "Start ExecuteAll", "Removing Expired Logon Tokens", "Importing from JAMF", "Importing from PowerSchool", "Importing users from Excel",
                            "Importing assets from Excel", "Running the SCCM Imports", "Running the Kestrel Discovery Imports", "Running the SolarWinds Imports", "Running the Google Sync",
                            "Running the Asset Maintenance Tasks", "Running Cross Project Tasks", "Refreshing Oauth2 Tokens", "Running the Azure Sync", "Importing Locations",
                            "Removing Sample Data", "ExecuteSWDisc", "ServiceTasksExecuter.ExecuteActions", "Auto Generating Web Views", "Running the User Maintenance Tasks", "End RalmeVik.ExecuteAll" };
                        // The position of each step name in the log; the run passes only if every
                        // name is found and the positions ascend. The failure message carries the
                        // positions and the full log.
                        int[] at = steps.Select(step => log.IndexOf(step, StringComparison.Ordinal)).ToArray();
                        Assert.True(at.All(i => i >= 0) && at.SequenceEqual(at.OrderBy(i => i)), string.Join(",", at) + "\n" + log);
                        Assert.Equal("new", Rows(s.Census, "SELECT [LogonName] FROM [tblLogons]"));
                        // Both records given a 60-minute interval above must have run and set
                        // Last_Run.
                        Assert.Equal("2", Rows(cfg, "SELECT COUNT(*) FROM [tblDts] WHERE [nID] IN (104, 105) AND [Last_Run] IS NOT NULL"));
                        string ran = string.Join("\n", Tools().Skip(tools));
                        Assert.Contains("VNConfigUtils.exe 1", ran);
                        Assert.Contains("MqSWDisc.exe", ran);
                        Assert.Contains("ExecutePendingActions service=SyncGGlService", File.ReadAllText(Path.Combine(data, "webapi.log")));

                        // Marks the Google rule as having just run, so the next run goes down the
                        // continuation path, which the asserts expect to log ImportContinuation
                        // and call VNConfigUtils.exe with 2.
                        cfg.Execute("UPDATE [tblDts] SET [Last_Run] = @p0 WHERE [nID] = @p1", DateTime.Now, google);
                        tools = Tools().Length;
                        Run();
                        Assert.Contains("ImportContinuation: the import of rule " + google, Log());
                        Assert.Contains("VNConfigUtils.exe 2", string.Join("\n", Tools().Skip(tools)));
                    }
                    finally
                    {
                        // Kills the server even when an assert fails; the using block then
                        // disposes the Process.
                        server.Kill();
                    }
                }
            }
        }

        [Fact]
        public void ConnectorExportsWhenLocalAndDueAndImportsWhenEnabled()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                VNDataStore cfg = Store(s, 1);
                string exported = Path.Combine(install.Root, "DataExport", "Solarwinds", "standin-exe.log");
                // Counts the log lines that record a SolarWinds import, across all runs so far.
                Func<int> imports = () => Log().Split('\n').Count(l => l.Contains("ImportManagerTool: Import_SolarWindsToAssets"));

                // Before record 102 is configured, no import is logged.
                BaseExtConnectorManager.ExecuteImportTasks<SolarWindsConnectorManager>(s);
                Assert.Equal(0, imports());
                cfg.Execute("UPDATE [tblDts] SET [Interval_Minutes] = 60, [UseLocalConnector] = 0 WHERE [nID] = 102");
                BaseExtConnectorManager.ExecuteImportTasks<SolarWindsConnectorManager>(s);
                Assert.Equal(1, imports());
                // With UseLocalConnector 0 the import runs but nothing is exported.
                Assert.False(File.Exists(exported));

                cfg.Execute("UPDATE [tblDts] SET [UseLocalConnector] = 1 WHERE [nID] = 102");
                // With the local connector on, runs 2 and 3 each add one import and leave a
                // one-line export file, so each export replaces the last.
                for (int run = 2; run <= 3; run++)
                {
                    BaseExtConnectorManager.ExecuteImportTasks<SolarWindsConnectorManager>(s);
                    Assert.Equal(run, imports());
                    Assert.Single(File.ReadAllLines(exported));
                    Assert.Equal("1", Rows(cfg, "SELECT COUNT(*) FROM [tblDts] WHERE [nID] = 102 AND [Last_Run] IS NOT NULL"));
                }
            }
        }

        [Fact]
        public void ARunStartedWhileOneRunsIsOnlyLogged()
        {
            using (TestInstall install = new TestInstall())
            {
                FieldInfo running = typeof(ServiceTasksExecuter).GetField("_isRunning", BindingFlags.NonPublic | BindingFlags.Static);
                // The flag is static, so the finally block must reset it; otherwise every later
                // Run in the same process would be refused.
                running.SetValue(null, true);
                try
                {
                    Run();
                }
                finally
                {
                    running.SetValue(null, false);
                }
                Assert.Contains("Not running this time since it's already running", Log());
                Assert.DoesNotContain("Start ExecuteAll", Log());
            }
        }

        [Fact]
        public void WithoutTheLogonFileTheStepsAreSkippedAndTheRunEnds()
        {
            using (TestInstall install = new TestInstall())
            {
                // The run must still log its end line while skipping steps that need the session.
                File.Delete(VNLogonInfoFile.GetServiceLogonInfoFile());
                Run();
                Assert.Contains("End RalmeVik.ExecuteAll", Log());
                Assert.DoesNotContain("Removing Expired Logon Tokens", Log());
            }
        }

        [Fact]
        public void MonoServiceStartsTheServiceAndStopsIt()
        {
            using (TestInstall install = new TestInstall())
            {
                string bin = AppDomain.CurrentDomain.BaseDirectory, lockFile = Path.Combine(install.Root, "service.lock");
                // -l names the lock file that will hold the service's PID, and -d sets the working
                // directory to the test binaries.
                ProcessStartInfo psi = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + bin + " " + Path.Combine(bin, "RalmeVik.exe")) { UseShellExecute = false };
                psi.EnvironmentVariables["VN_INSTALL_DIR"] = install.Root;
                using (Process start = Process.Start(psi))
                    Assert.True(start.WaitForExit(30000));
                string log = Path.Combine(install.Root, "Logs", "RalmeVik.log");
                Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("End RalmeVik.ExecuteAll"), "the service's first run");
                string pid = File.ReadAllText(lockFile).Trim();
                // Stops the service with a plain kill of the PID read from the lock file.
                Process.Start("kill", pid).WaitForExit();
                // The stop counts as done only once the process has left /proc and the lock file
                // is removed.
                Wait(() => !Directory.Exists("/proc/" + pid) && !File.Exists(lockFile), "the service's stop");
            }
        }
    }
}
