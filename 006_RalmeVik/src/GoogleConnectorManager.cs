/*
 * Decides whether Google Workspace sync is enabled from the first user-account import rule whose
 * source is the Google API, then starts the configuration utility with either an import or an
 * organization-sync command. The rule's scheduled task decides which command is used.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter;

namespace RalmeVik
{
    /// <summary>
    /// This Class takes care of the Google Workspace sync process
    /// </summary>
    internal class GoogleConnectorManager
    {
        bool _enabled = false;
        MqCensusSessionCore _session = null;
        ImportRule _gIntegr = null;
        /// <summary>
        /// Enabled stays false when no matching rule exists. Callers check IsEnabled before Sync,
        /// which keeps Sync from running with a null rule.
        /// </summary>
        public GoogleConnectorManager(MqCensusSessionCore session)
        {
            _session = session;
            _gIntegr = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.GoogleApi, session);
            if (_gIntegr != null)
            {
                _enabled = _gIntegr.Enabled;
            }
            MqEventLog.LogInformation("GSuiteConnector.IsEnabled: " + _enabled);
        }

        public bool IsEnabled { get { return _enabled; } }

        public void Import()
        {
        }


        /// <summary>
        /// Sync with Google (Push and/Or Pull)
        /// </summary>
        public void Sync()
        {
            VNProcess vnp = new VNProcess();
            ScheduledTask schTask = _gIntegr.GetScheduledTask();
            if (schTask != null)
            {
                // When the schedule is not due, an ImportContinuation is built for the rule in the
                // Import Manager project, and the organization sync runs instead of a full import.
                bool isTimeToRun = schTask.IsTimeToRun();
                if (!isTimeToRun)
                {
                    ImportContinuation importTool = new ImportContinuation(_gIntegr, _session.Projects.Get(VNProject.ProjTemplate.ImportManager));
                }
                // The utility is resolved from the folder of the running assembly, not the working
                // directory.
                string exe = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "VNConfigUtils.exe");
                if (isTimeToRun)
                {
                    // The command is passed as the integer value of the ConfigExec member, with a
                    // leading space.
                    vnp.RunCommand(exe, " " + (int)ConfigExec.GoogleImport);
                }
                else
                {
                    vnp.RunCommand(exe, " " + (int)ConfigExec.GoogleSyncOrganization);
                }
            }
        }
    }
}
