/*
 * Exercises the setup program and the core record, setting and scheduled-task rules, each on its
 * own temporary install from TestInstall. The first two tests start from an empty folder and run
 * the setup executable as a separate process, then check its log and the files it leaves behind.
 * The others let TestInstall run setup in-process and open a trusted session to read and change
 * settings records. The scheduled-task checks depend on the order of their steps, since each run
 * changes when the task is next due.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using MqCenCore;
using VNDBUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The setup program, and the core rules every later part rests on.
    /// </summary>
    public class SetupTests
    {
        [Fact]
        public void SetupProgramCreatesTheInstallAndKeepsItsRows()
        {
            // Passing false skips the in-process setup, so every database and exporter found below
            // must come from the setup program itself.
            using (TestInstall install = new TestInstall(false))
            {
                install.Run("VNSetupNet.exe");
                Assert.Contains("Running first instance", install.Log("VNSetupNet"));
                foreach (string db in new[] { "census", "config", "users", "action" })
                    Assert.True(File.Exists(Path.Combine(install.Root, "Data", db + ".db")), db);
                foreach (string folder in new[] { "SCCM", "VAM", "Lansweeper", "Solarwinds" })
                    Assert.True(File.Exists(Path.Combine(install.Root, "DataExport", folder, "VNExtConnector.exe")), folder);

                MqCensusSessionCore session = install.Open();
                FieldValueCollection values = new FieldValueCollection(session.Projects.GetUsersProject());
                values.Add(new DeclaredDtsField(9999, "Name"), "kept", "");
                int id = session.Projects.GetUsersProject().Records.Add(values);
                // Setup runs a second time over the existing install, and the row added through
                // the open session must still read back, so a rerun keeps user rows.
                install.Run("VNSetupNet.exe");
                Assert.Equal("kept", session.Projects.GetUsersProject().Records.GetRecord(id, false).GetFieldValueS(9999));
            }
        }

        [Fact]
        public void SecondCopyOfTheSetupProgramChangesNothing()
        {
            using (TestInstall install = new TestInstall(false))
            {
                // Another copy of the program: a process started from a file of the same name.
                string copy = Path.Combine(install.Root, "VNSetupNet.exe");
                // A symbolic link named like the setup program points at sleep, so starting it
                // with 60 gives a process of that name that lasts long enough for the setup run
                // below to see it.
                Process.Start("ln", "-s /bin/sleep " + copy).WaitForExit();
                using (Process other = Process.Start(new ProcessStartInfo(copy, "60") { UseShellExecute = false }))
                {
                    install.Run("VNSetupNet.exe");
                    other.Kill();
                }
                Assert.Contains("Exiting the current process since another instance is running", install.Log("VNSetupNet"));
                // Because setup exits early, it never creates the Data folder.
                Assert.False(Directory.Exists(Path.Combine(install.Root, "Data")));
            }
        }

        [Fact]
        public void RecordsAreReadAndUpdatedByField()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore session = install.Open();
                VNProject settings = session.Projects.Get(VNProject.ProjTemplate.Settings);
                Assert.Equal("en-US", session.Settings.GetSettingValue(ConfigurationItemManager.Setting.UI_CONTEXT));
                FieldValueCollection values = new FieldValueCollection(settings);
                values.Add(ConfigurationItem.DtsFields.Value, "7", "");
                // Update is keyed by record IDs, here the one setting's ID, and returns true once
                // the new Value is written.
                Assert.True(settings.Records.Update(new[] { (int)ConfigurationItemManager.Setting.DelayInMinutesDueToUserPositionImports }, values));
                Assert.Equal(7, session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.DelayInMinutesDueToUserPositionImports));
                // An ID with no record gives null.
                Assert.Null(settings.Records.GetRecord(424242, false));

                SQLStatementBuilder ssb = new SQLStatementBuilder();
                ssb.AddCondition(ConfigurationItem.DtsFields.Value.Name, "7");
                // Filtering on Value = 7 must find exactly the setting just changed, so no other
                // setting may default to 7.
                Assert.Equal(new[] { (int)ConfigurationItemManager.Setting.DelayInMinutesDueToUserPositionImports }, settings.Records.GetIDs(ssb));
            }
        }

        [Fact]
        public void ScheduledTasksRunWhenDueAndRecordOnlySuccess()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore session = install.Open();
                VNProject settings = session.Projects.Get(VNProject.ProjTemplate.Settings);
                ScheduledTask task = new ScheduledTask(settings, ConfigurationItem.RecordIDs.ActionsRunner);
                // With no interval set yet, the task is disabled and not due.
                task.SetEnabledFromInterval();
                Assert.Equal(YesNo.Values.No, task.Enabled);
                Assert.False(task.IsTimeToRun());

                FieldValueCollection values = new FieldValueCollection(settings);
                values.Add(ConfigurationItem.DtsFields.Interval_Minutes, 60, "");
                task.DtsRecord.Update(values);
                task.SetEnabledFromInterval();
                Assert.True(task.IsTimeToRun());
                // A run whose action returns false counts as failed: the call returns false and
                // the task stays due.
                Assert.False(task.ExecuteIfTimeToRun(s => false));
                Assert.True(task.IsTimeToRun());
                Assert.True(task.ExecuteIfTimeToRun(s => s != null));
                Assert.False(task.IsTimeToRun());
                // Right after a successful run the task is not due, so the action, which would
                // throw, is not called at all.
                Assert.False(task.ExecuteIfTimeToRun(s => throw new InvalidOperationException("not due, not run")));

                values = new FieldValueCollection(settings);
                values.Add(ConfigurationItem.DtsFields.Run_Now, 1, "");
                task.DtsRecord.Update(values);
                Assert.True(task.RunNow);
                // Run_Now makes the task due even though it just ran, and FinishRun then clears
                // the flag and, with it, the due state.
                Assert.True(task.IsTimeToRun());
                task.FinishRun();
                Assert.False(task.RunNow);
                Assert.False(task.IsTimeToRun());
            }
        }
    }
}
