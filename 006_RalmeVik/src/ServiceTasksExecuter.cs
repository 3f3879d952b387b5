/*
 * Runs the service's periodic pass. ExecuteAll uses a static flag to refuse overlapping runs, runs
 * application setup, opens one trusted session from the service logon file and passes it through a
 * fixed sequence of imports, syncs, maintenance and cleanup steps. Most steps catch and log their
 * own exceptions, so a failure does not stop later steps. Steps without their own catch, such as
 * asset maintenance, location import and sample-data removal, end the pass in the outer handler.
 * Many steps check a ScheduledTask and do work only when it is due. The Excel imports open
 * separate sessions on a worker task.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using MqCenCore;
using MqUtilsNET;
using System.Data;
using System.IO;
using System.Reflection;
using RecordImporter;
using VNDBUtils;
using System.ServiceProcess;
using System.Collections.Generic;
using MqHRITActionExec;

namespace RalmeVik
{
    internal class ServiceTasksExecuter
    {
        private const string TRUSTED_CONNECT_PASSWORD = "<trusted-connect-password>";
        /// <summary>
        /// Static, so one guard is shared by every instance in the process. It is set on entry,
        /// cleared after the session is closed or in the catch, and while it is set a call only
        /// logs and returns.
        /// </summary>
        private static bool _isRunning;
        /// <summary>
        /// Executes the necesary Daily tasks
        /// </summary>
        public void ExecuteAll()
        {
            MqCensusSessionCore session = null;
            try
            {
                if (!_isRunning)
                {
                    _isRunning = true;
                    MqEventLog.LogInformation("Start ExecuteAll. Running Application Setup Tasks");
                    // Setup runs before any session is opened; its own catch logs a failure and
                    // lets the pass continue.
                    RunApplicationSetupTasks();
                    session = new MqCensusSessionCore();

                    VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    // If the trusted session does not open, all the steps inside are skipped and
                    // the pass goes straight to closing the session.
                    if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, TRUSTED_CONNECT_PASSWORD))
                    {
                        MqEventLog.LogInformation("Removing Expired Logon Tokens");
                        RemoveExpiredLogonTokens(session);
                        MqEventLog.LogInformation("Importing from JAMF");
                        ImportJAMF(session);
                        MqEventLog.LogInformation("Importing from PowerSchool");
                        ImportPowerSchoolUsers(session);
                        MqEventLog.LogInformation("Importing users from Excel");
                        ImportExcelUsers();
                        MqEventLog.LogInformation("Importing assets from Excel");
                        ImportExcelAssets();

                        MqEventLog.LogInformation("Running the SCCM Imports");
                        // Each connector is created by reflection with this session. If it is
                        // enabled, it runs its exporter when that is due and then imports.
                        BaseExtConnectorManager.ExecuteImportTasks<SCCMConnectorManager>(session);
                        MqEventLog.LogInformation("Running the Kestrel Discovery Imports");
                        BaseExtConnectorManager.ExecuteImportTasks<VecDiscoveryConnectorManager>(session);
                        MqEventLog.LogInformation("Running the SolarWinds Imports");
                        BaseExtConnectorManager.ExecuteImportTasks<SolarWindsConnectorManager>(session);

                        MqEventLog.LogInformation("Running the Google Sync");
                        SyncGoogle(session);
                        MqEventLog.LogInformation("Running the Asset Maintenance Tasks");
                        AssetsMaintenance(session);
                        MqEventLog.LogInformation("Running Cross Project Tasks");
                        CrossProjectTasks(session);

                        
                        MqEventLog.LogInformation("Refreshing Oauth2 Tokens");
                        // Token refresh runs before the Azure sync in this sequence.
                        RefreshOauth2Token(session);
                        MqEventLog.LogInformation("Running the Azure Sync");
                        SyncAzure(session);

                        
                        MqEventLog.LogInformation("Importing Locations");
                        // This call has no catch of its own, so a failure here skips every
                        // remaining step.
                        session.Locations.Import();

                        MqEventLog.LogInformation("Removing Sample Data");
                        RemoveSampleData(session);

                        VNProject proj = session.Projects.Get(VNProject.ProjTemplate.Settings);
                        //Old Inventory Scan
                        var schTask = new ScheduledTask(proj, ConfigurationItem.RecordIDs.AutoDISCInSWInventory);
                        // The enabled state is derived from the interval before the due check.
                        // ExecuteIfTimeToRun receives ExecuteSWDisc as the work to run.
                        schTask.SetEnabledFromInterval();
                        schTask.ExecuteIfTimeToRun(ExecuteSWDisc);

                        ScheduledTask schActions = new ScheduledTask(proj, ConfigurationItem.RecordIDs.ActionsRunner);
                        schActions.SetEnabledFromInterval();
                        // Same pattern as above, with ExecuteActions as the callback.
                        schActions.ExecuteIfTimeToRun(ExecuteActions);

                        //auto webviews
                        MqEventLog.LogInformation("Auto Generating Web Views");
                        new WebViewGenerator(session).GeneratePending();



                        MqEventLog.LogInformation("Running the User Maintenance Tasks");
                        // User maintenance runs last, so a failure in an earlier uncaught step
                        // also skips it.
                        UserMaintenanceTasks(session);
                    }
                    // If an exception escapes, the catch closes the session and resets the running
                    // flag.
                    session.CloseSession();
                    _isRunning = false;
                    MqEventLog.LogInformation("End RalmeVik.ExecuteAll", MqEventLog.EventLogLevel.MonitorDebugLvl6);
                }
                else
                {
                    MqEventLog.LogInformation("RalmeVik - Not running this time since it's already running", MqEventLog.EventLogLevel.MonitorDebugLvl6);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                session?.CloseSession();
                _isRunning = false;
            }
        }
        /// <summary>
        /// Selects the IDs of Settings records whose refresh token is not null and constructs an
        /// Oauth2 for each ID with the session. A null or empty ID array skips the loop. There is
        /// no catch here, so an exception ends the pass.
        /// </summary>
        private void RefreshOauth2Token(MqCensusSessionCore session)
        {
            SQLStatementBuilder ssb = new SQLStatementBuilder();
            ssb.AddCondition_IsNotNull(ConfigurationItem.DtsFields.RefreshToken);

            var apis = session.Projects.Get(VNProject.ProjTemplate.Settings).Records.GetIDs(ssb);
            if (apis != null && apis.Length > 0)
            {
                foreach (int id in apis)
                {
                    var api = new Oauth2(id, session);
                }
            }
        }

        /// <summary>
        /// ExecutedFromDailyTask is set so that setup knows it was started by this pass.
        /// </summary>
        private void RunApplicationSetupTasks()
        {
            try
            {
                ApplicationSetup appSetup = new ApplicationSetup();
                SetupParams sParams = new SetupParams();
                sParams.ExecutedFromDailyTask = true;
                appSetup.Setup(sParams);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Import the PowerSchool users.
        /// </summary>
        private void ImportPowerSchoolUsers(MqCensusSessionCore session)
        {
            try
            {
                PowerSchoolConnector psc = new PowerSchoolConnector();
                psc.ImportUsers(session);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Runs the Excel user import on a thread-pool task with its own trusted session, opened
        /// from the same logon file, and blocks until the task ends. The finally closes that
        /// session even when opening or importing fails. An exception in the task is raised by Wait
        /// as an AggregateException and logged here.
        /// </summary>
        private void ImportExcelUsers()
        {
            try
            {
                Task impTask = Task.Run(() =>
                {
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    try
                    {
                        VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                        if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, TRUSTED_CONNECT_PASSWORD))
                        {
                            ExcelImporter importer = new ExcelImporter(session);
                            importer.ImportUsers("");
                        }
                    }
                    finally
                    {
                        session.CloseSession();
                    }
                });
                impTask.Wait();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Same pattern as ImportExcelUsers, but calls ImportAssets with a separate session that
        /// the finally closes.
        /// </summary>
        private void ImportExcelAssets()
        {
            try
            {
                Task impTask = Task.Run(() =>
                {
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    try
                    {
                        VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                        if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, TRUSTED_CONNECT_PASSWORD))
                        {
                            ExcelImporter importer = new ExcelImporter(session);
                            importer.ImportAssets(false, "");
                        }
                    }
                    finally
                    {
                        session.CloseSession();
                    }
                });
                impTask.Wait();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Import the JAMF users.
        /// </summary>
        private void ImportJAMF(MqCensusSessionCore session)
        {
            try
            {
                JAMFImporter imp = new JAMFImporter(session);
                // SyncAll runs only when the importer reports itself enabled; a disabled importer
                // is a silent no-op.
                if (imp.IsEnabled)
                    imp.SyncAll();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Sync with GSuite the Org & Users Chnages.
        /// </summary>
        private void SyncGoogle(MqCensusSessionCore session)
        {
            // A null session or a disabled Google rule does nothing. Otherwise the connector sync
            // runs first, and then the web API client executes the pending actions for the Google
            // sync service.
            try
            {
                if (session != null)
                {
                    GoogleConnectorManager gManager = new GoogleConnectorManager(session);
                    if (gManager.IsEnabled)
                    {
                        gManager.Sync();
                        VIZORWebAPIClient vwebClient = new VIZORWebAPIClient(session, "");
                        vwebClient.ExecutePendingActions(VIZORWebAPIClient.Service.SyncGGlService);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Sync with MS Azure the Org & Users Chnages.
        /// </summary>
        private void SyncAzure(MqCensusSessionCore session)
        {
            // Skipped for a null session; any exception from the sync is logged and the pass
            // continues.
            try
            {
                if (session != null)
                {
                    AzureImporter sync = new AzureImporter(session);
                    sync.Sync();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Executes task that are part or are effected by cross project processing
        /// </summary>
        /// <param name="session"></param>
        private void CrossProjectTasks(MqCensusSessionCore session)
        {
            // Money transaction processing is the only cross-project step in this method.
            CreateMoneyTransactions(session);
        }
        private void CreateMoneyTransactions(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    MoneyTransactionMonitor tm = new MoneyTransactionMonitor();
                    tm.Process(session);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Order is asset type cost, installation reconciliation on its own schedule, warranty
        /// update, depreciation when due, then organizational unit tasks. Only the reconciliation
        /// catches its own errors; any other failure leaves the remaining steps undone.
        /// </summary>
        private void AssetsMaintenance(MqCensusSessionCore session)
        {
            AssetMaintenance am = new AssetMaintenance(session);
            am.SetAssetTypeCost();
            ReconcileInstallations(session);
            WarrantyInfoUpdater wiu = new WarrantyInfoUpdater(session.Projects.Get(VNProject.ProjTemplate.AssetManager));
            wiu.Update();

            ScheduledTask schTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.DailyDepreciation);

            // FinishRun is reached only when Calculate returns without throwing.
            if (schTask.IsTimeToRun())
            {
                DepreciationCalculator depCal = new DepreciationCalculator(session);
                depCal.Calculate();
                schTask.FinishRun();
            }

            OrganizationalUnitCollection orgColl = new OrganizationalUnitCollection(session);
            orgColl.ExecuteAssetMaintenanceTasks();
        }
        private void UserMaintenanceTasks(MqCensusSessionCore session)
        {
            Users_Change_Status_To(session);
            // KPIs are updated only for the DL edition or when the edition options contain 1.
            if (session.Edition.Edition == VIZOREdition.EditionEnum.DL ||
                    session.Edition.Options.Contains(1))
            {
                session.Organizations.UpdateKPIs();
            }
        }
        /// <summary>
        /// When the task is due, it reads the delay in minutes and the target user state, and acts
        /// only if both are above zero. It then passes each matching user row to
        /// SetUserNotSeenRecently. FinishRun sits outside the try, so the run is marked finished
        /// even after a logged failure. For example, with a delay of 0, nothing changes and the
        /// task is still marked finished.
        /// </summary>
        private void Users_Change_Status_To(MqCensusSessionCore session)
        {
            ScheduledTask schTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.UserChangeStatusTo);
            if (schTask.IsTimeToRun())
            {
                try
                {
                    MqEventLog.LogInformation("Checking User accounts not seen recently", MqEventLog.EventLogLevel.LogbookFunctional);
                    VNProject userMgrProj = session.OpenProject(VNProject.ProjTemplate.UserManager);
                    int delayMinPositions = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.DelayInMinutesDueToUserPositionImports));
                    UserAccount.State stateToSet = (UserAccount.State)session.Projects.Get(VNProject.ProjTemplate.Settings).Records.GetRecord((int)ConfigurationItem.RecordIDs.UserChangeStatusTo, false)
                        .GetFieldValueL(ConfigurationItem.DtsFields.Change_the_Status_of_the_User_to);
                    if (delayMinPositions > 0 && stateToSet > 0)
                    {
                        SQLStatementBuilder ssb = new SQLStatementBuilder();
                        // Matches users that have an import date and an external ID but no
                        // PowerSchool external ID.
                        ssb.AddCondition_IsNotNull(UserAccount.DtsFields.Last_Imported_Date);
                        ssb.AddCondition_IsNotNull(UserAccount.DtsFields.ExternalID);
                        ssb.AddCondition_IsNull(UserAccount.DtsFields.ExternalID_PowerSchool);
                        // Only the ID, last import date, needs-attention flag and state columns
                        // are fetched for each row.
                        DataTable dt = session.Projects.Get(VNProject.ProjTemplate.UserManager).Records.Get(ssb.Where, UserAccount.DtsFields.ID.Name, UserAccount.DtsFields.Last_Imported_Date.Name, UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently.Name, UserAccount.DtsFields.State.Name);
                        if (dt != null)
                        {
                            foreach (DataRow dr in dt.Rows)
                            {
                                UsersSetupData.SetUserNotSeenRecently(userMgrProj, dr, delayMinPositions, stateToSet);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
                schTask.FinishRun();
            }
        }

        /// <summary>
        /// Reconciles the allocations of sotware installations to asset instances
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public bool ReconcileInstallations(MqCensusSessionCore session)
        {
            try
            {
                ScheduledTask schTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.DailyReconcileInstasWithAssets);
                if (schTask.IsTimeToRun())
                {
                    VNProject swProj = session.OpenProject(VNProject.ProjTemplate.SoftwareManager);
                    // Limits reconciliation to installations whose asset type is set.
                    string where = " [" + SWInstallation.DtsFields.Asset_Type.Name + "] IS NOT NULL ";
                    SWInstallationsCollection installsColl = new SWInstallationsCollection(session, false);
                    installsColl.ReconcileWithAssetInstances(where);
                    MqEventLog.LogInformation("ReconcileInstallations, Finished reconciling installations vs software asset instance allocations.");
                    schTask.FinishRun();
                }
                else
                {
                    MqEventLog.LogInformation("ReconcileInstallations: it is not time to run.");
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
        /// <summary>
        /// Launches the discovery executable from the running assembly's folder and reports true
        /// once RunCommand returns. An exception from RunCommand goes back to ExecuteIfTimeToRun.
        /// </summary>
        private bool ExecuteSWDisc(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteSWDisc, Launching executeable.");
            VNProcess vnp = new VNProcess();
            vnp.RunCommand(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "MqSWDisc.exe"), "");

            return true;
        }

        /// <summary>
        /// Callback for the actions task. It runs all actions with the pass's session and returns
        /// true once ExecuteActions returns.
        /// </summary>
        private bool ExecuteActions(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteActions, Starting.");
            MqHRITActionExec.MqHRITActionExec actionExec = new MqHRITActionExec.MqHRITActionExec();

            actionExec.ExecuteActions(session);
            return true;
        }

        private void RemoveSampleData(MqCensusSessionCore session)
        {
            ScheduledTask schTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.RemoveSampleData);
            // Uses RunNow rather than IsTimeToRun. After removal, FinishRun marks the run, and a
            // failure in Remove skips FinishRun.
            if (schTask.RunNow)
            {
                SampleData sampData = new SampleData(session);
                sampData.Remove();
                schTask.FinishRun();
            }
        }

        private void RemoveExpiredLogonTokens(MqCensusSessionCore session)
        {
            try
            {
                MqCenCore.ViewSessionMgr vsm = new MqCenCore.ViewSessionMgr(session);
                SQLStatementBuilder ssb = new SQLStatementBuilder();
                // Matches view sessions whose expiration is set and earlier than the current local
                // time.
                ssb.AddLTCondition("dExpiration", DateTime.Now);
                ssb.AddCondition_IsNotNull("dExpiration");
                var viewSessions = vsm.Load(ssb.WhereCondition);
                foreach (ViewSession viewSession in viewSessions)
                {
                    // A failure partway through is logged; logons removed before it stay removed.
                    viewSession.Logon.Remove();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
