/*
 * Runs one cycle of HR-driven action processing and exposes COM entry points that queue actions.
 * ExecuteActions runs the cycle in a fixed order. It marks job rows whose end date and time have
 * passed, queues deprovisioning work for those employees, triggers expired-asset and
 * pending-request handling, loads the action collection, refreshes running actions, starts actions
 * whose predecessor is complete, and finally sets provisioning status on resources. Steps pass
 * state only through the data stores and the session, so each step reads what earlier steps wrote.
 * Job queries use tblUser or tblUser_Employment depending on a setting. Most methods catch and log
 * their own exceptions, so a failing step returns false, null or nothing and the cycle goes on.
 */
namespace MqHRITActionExec
{
    using MqCenCore;
    using MqCenInt;
    using MqCenX20;
    using MqDBTools404;
    using MqSQL10;
    using MqUtilsNET;
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using VNDBUtils;

    [ComVisible(true)]
    public class MqHRITActionExec : IMqHRITActionExec
    {
        private const string ACTIONS_PROJECT_NAME = "Actions";
        /// <summary>
        /// Used both as a project id for Exists and, cast to ProjTemplate, to fetch the resource
        /// project that Asset objects are built on.
        /// </summary>
        private const int RESOURCE_PROJECT_ID = 15;
        private const int USERS_PROJECT_ID = 8;

        public void PerformActions(CMqProject actionsMqProject, IMqCenApp cenApp)
        {
        }

        [ComVisible(false)]
        public void ExecuteActions(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("ExecuteActions, Start", MqEventLog.EventLogLevel.Debug);
                VNProject actionsProject = session.Projects.Get(VNProject.ProjTemplate.ActionsProject);
                MqActionCol actions = new MqActionCol();
                // Runs first so that status changes and deprovisioning work for ended jobs are
                // written before the steps below read the stores.
                this.CheckForNewlyTerminatedEmployees(actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.asset), actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.action), session.DataStore(VNDBUtils.VNDataStore.DataStoreType.users), session);
                ExpiredAssets assets = new ExpiredAssets();
                assets.TriggerActions(session);
                MqEventLog.LogInformation("Call Handle Action Request Assets", MqEventLog.EventLogLevel.Debug);
                VNAssetMgr assetmgr = new VNAssetMgr();
                assetmgr.HandlePendingRequests(session);
                MqEventLog.LogInformation("Call Load of Actions", MqEventLog.EventLogLevel.Debug);
                // Loading after the termination check, expired-asset triggers and pending requests
                // lets the collection reflect what those steps wrote to the action store.
                actions.Load("", actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.action), actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.users));
                MqEventLog.LogInformation("Call Update Active Actions", MqEventLog.EventLogLevel.Debug);
                // Running actions are refreshed before new ones start; StartNextActions then
                // checks predecessor status on the same collection objects.
                this.UpdateActiveActions(actions, actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.action), actionsProject, session);
                MqEventLog.LogInformation("Call Start Next Actions", MqEventLog.EventLogLevel.Debug);
                this.StartNextActions(session, actions, actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.action), actionsProject);
                MqEventLog.LogInformation("Call Set Assets Provisioned Status", MqEventLog.EventLogLevel.Debug);
                // An employee id of 0 applies no employee filter, so this pass covers every
                // matching resource.
                this.SetResourceProvisionedStatus(session, actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.asset), actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.action), actionEventType.provisioning, 0);
                MqEventLog.LogInformation("Call Set Assets De-provisioned Status", MqEventLog.EventLogLevel.Debug);
                this.SetResourceProvisionedStatus(session, actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.asset), actionsProject.DataStore(VNDBUtils.VNDataStore.DataStoreType.action), actionEventType.deprovisioning, 0);
                MqEventLog.LogInformation("ExecuteActions End", MqEventLog.EventLogLevel.Debug);
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }
        }

        [ComVisible(true)]
        public void AddActionsToBeExecuted(CMqDataStore resourcesDat, CMqDataStore actionsDat, int employeeID, actionEventType type, IMqCenApp cenApp)
        {
            try
            {
                MqEventLog.LogInformation("In AddActionsToBeExecuted", MqEventLog.EventLogLevel.Debug);
                if ((resourcesDat != null) && (actionsDat != null))
                {
                    this.AddActionsToBeExecuted(new VNDataStore(resourcesDat), new VNDataStore(actionsDat), employeeID, type, new MqCensusSessionCore(cenApp));
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
            }
        }

        /// <summary>
        /// Finds the action rows in tblDts that match this event type and employee, and queues them
        /// through ExecutableActions. A null id array, which GetActionIDs returns on query failure,
        /// queues nothing.
        /// </summary>
        private void AddActionsToBeExecuted(VNDataStore resourcesDat, VNDataStore actionsDat, int employeeID, actionEventType type, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In AddActionsToBeExecuted", MqEventLog.EventLogLevel.Debug);
                if ((resourcesDat != null) && (actionsDat != null))
                {
                    int[] actionIDs = this.GetActionIDs(employeeID, type, actionsDat);
                    MqEventLog.LogInformation("actionIDs=" + actionIDs, MqEventLog.EventLogLevel.Debug);
                    if (actionIDs != null)
                    {
                        new ExecutableActions(session).AddToBeExecuted(actionIDs);
                    }
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
            }
        }

        [ComVisible(true)]
        public void AddActionsToBeExecutedByResource(CMqDataStore resourcesDat, CMqDataStore actionsDat, int resourceID, int resourceStatus, actionEventType type, IMqCenApp cenApp)
        {
            try
            {
                ExecutableActions actions = new ExecutableActions(new MqCensusSessionCore(cenApp));
                actions.AddToBeExecuted(resourceID, resourceStatus, type);
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
            }
        }

        /// <summary>
        /// Handles every job row in status 3 whose end moment has passed. If the employee still has
        /// another job, it removes only the resources tied to the ended job and its roles.
        /// Otherwise it deprovisions the employee entirely and terminates the account.
        /// </summary>
        private void CheckForNewlyTerminatedEmployees(VNDataStore resourcesDat, VNDataStore actionsDat, VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In CheckForNewlyTerminatedEmployees", MqEventLog.EventLogLevel.Debug);
                // Must run before GetRecentlyTerminatedEmployees, because that query selects rows
                // by status 3, and this call is what sets that status on rows whose end has
                // passed.
                this.SetStatusForTerminatedEmployeeJobs(session, usersDB);
                DataSet recentlyTerminatedEmployees = this.GetRecentlyTerminatedEmployees(usersDB, session);
                if (recentlyTerminatedEmployees != null)
                {
                    foreach (DataRow row in recentlyTerminatedEmployees.Tables[0].Rows)
                    {
                        // Merges the separate date and time columns into one moment. For example,
                        // an end 10 seconds ago gives TotalSeconds 10 and is processed, while an
                        // end still in the future gives a negative value and the row is skipped.
                        DateTime dateTime = MqCenUtils.MergeDateAndTime(row.GetD("End_Date"), row.GetD("End_Time"));
                        TimeSpan timeSpan = DateTime.Now.Subtract(dateTime);
                        if (timeSpan.TotalSeconds > 0.0)
                        {
                            int employeeID = row.GetL("nID");
                            // A remaining job row with status null or other than 3 means only
                            // resources tied to this job and its roles are withdrawn.
                            if (this.EmployeeHasActiveJobs(employeeID, usersDB, session))
                            {
                                // The Job_Position value is passed as the role id that
                                // TerminateJobResources matches against nRoleID.
                                int jobID = row.GetL("Job_Position");
                                this.TerminateJobResources(resourcesDat, actionsDat, employeeID, jobID, session);
                                // Each of these columns holds a role id. Resources for that role
                                // are withdrawn only when no other non-status-3 job row of the
                                // employee carries the same id in the same column.
                                string[] strArray = new string[] { "Job_Title", "Department", "Unit" };
                                for (int i = strArray.GetLowerBound(0); i <= strArray.GetUpperBound(0); i++)
                                {
                                    int roleID = row.GetL(strArray[i]);
                                    if (!this.EmployeeHasOtherJobsSameRole(employeeID, roleID, strArray[i], usersDB, session))
                                    {
                                        this.TerminateJobResources(resourcesDat, actionsDat, employeeID, roleID, session);
                                    }
                                }
                            }
                            else
                            {
                                // With no job left, every deprovisioning action of the employee is
                                // queued before the user account is terminated.
                                this.AddActionsToBeExecuted(resourcesDat, actionsDat, employeeID, actionEventType.deprovisioning, session);
                                new UserAccount(session, employeeID).Terminate();
                            }
                            // Runs for both branches and is limited to this employee's resources.
                            this.SetResourceProvisionedStatus(session, resourcesDat, actionsDat, actionEventType.deprovisioning, employeeID);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
            }
        }

        /// <summary>
        /// Sets Status 3 on users-project records whose job row has an end before now and is not
        /// already in status 3. It returns true even when no update ran, and false only on an
        /// exception.
        /// </summary>
        private bool SetStatusForTerminatedEmployeeJobs(MqCensusSessionCore session, VNDataStore usersDB)
        {
            try
            {
                MqEventLog.LogInformation("In SetStatusForTerminatedEmployeeJobs", MqEventLog.EventLogLevel.Debug);
                // Creates the SQL where-helper through COM from its class id and casts it to the
                // interface.
                IMqSQLWhereHelper helper = (IMqSQLWhereHelper)(object)(MqSQL10.CMqSQLWhereHelper)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("4066114D-0312-47B6-8354-589A7CADF70D")));
                // The current time is formatted twice for the store's provider, with two different
                // format codes. The first value is compared with End_Date and the second with
                // End_Time.
                string str = helper.FormatValue(DateTime.Now.ToString(), 8, usersDB.ProviderType, false);
                string str2 = helper.FormatValue(DateTime.Now.ToString(), 0x65, usersDB.ProviderType, false);
                string jobTable = this.GetJobTable(session);
                // An empty formatted date skips the query and update, but the method still reports
                // success.
                if (str != "")
                {
                    // A row matches when its end date is earlier than the first value, or equal to
                    // it with an end time earlier than the second. Rows already in status 3 are
                    // excluded, so later cycles do not update them again.
                    string sql = "SELECT [nID] FROM [" + jobTable + "] WHERE ([End_Date] < " + str + " OR ([End_Date] = " + str + " AND [End_Time] < " + str2 + ")) AND ([Employment_Status] <> " + 3 + " OR [Employment_Status] IS NULL)";
                    MqEventLog.LogInformation("sql=" + sql, MqEventLog.EventLogLevel.Debug);
                    int[] ids = usersDB.Execute_GetIDs(sql);
                    FieldValueCollection values = new FieldValueCollection(session.Projects.GetUsersProject());
                    values.Add(MqCenCore.UserAccount.DtsFields.Status, 3, "");
                    session.Projects.GetUsersProject().Records.Update(ids, values);
                }
                return true;
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
                return false;
            }
        }

        /// <summary>
        /// Selects rows by status alone, with the columns the caller reads. A row therefore stays
        /// in this set on every later cycle. Returns null on failure, which the caller treats as
        /// nothing to do.
        /// </summary>
        private DataSet GetRecentlyTerminatedEmployees(VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                string jobTable = this.GetJobTable(session);
                string sql = "SELECT [nID], [Job_Position], [Job_Title], [Department], [Unit], [End_Date], [End_Time] FROM [" + jobTable + "] WHERE [Employment_Status]=" + 3;
                return usersDB.ExecuteQuery(sql);
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
                return null;
            }
        }

        /// <summary>
        /// Returns null when the query throws; otherwise it returns whatever Execute_GetIDs gives.
        /// </summary>
        private int[] GetActionIDs(int employeeID, actionEventType type, VNDataStore actionsDat)
        {
            int[] iDs = null;
            try
            {
                MqEventLog.LogInformation("In GetActionIDs for " + employeeID, MqEventLog.EventLogLevel.Debug);
                string sql = "SELECT [nID] FROM [tblDts] WHERE [Event_Type]=" + ((int)type) + " AND [Employee_ID] = " + employeeID;
                MqEventLog.LogInformation("sql=" + sql, MqEventLog.EventLogLevel.Debug);
                iDs = actionsDat.Execute_GetIDs(sql);
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
            }
            return iDs;
        }

        /// <summary>
        /// Acts only on actions in Running status. Types 1 and 3 are refreshed only when a ticket
        /// id is set, types 4 and 6 always, and any other type is left alone.
        /// </summary>
        private void UpdateActiveActions(MqActionCol actions, VNDataStore actionsDB, VNProject project, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In UpdateActiveActions", MqEventLog.EventLogLevel.Debug);
                foreach (VNAction action in actions)
                {
                    if (action.ExecStatus == VNAction.ExecutionStatus.Running)
                    {
                        switch (action.ActionType)
                        {
                            case 1:
                                if (action.TicketID > 0)
                                {
                                    new MqCMTicket().HandleUpdateChangeMgmtTicket(action, project);
                                }
                                break;

                            case 3:
                                if (action.TicketID > 0)
                                {
                                    new MqHDTicket().HandleUpdateHelpDeskTicket(action, project);
                                }
                                break;

                            case 4:
                                new MqManual().HandleActionUpdated(action, actionsDB, project);
                                break;

                            case 6:
                                // The project is passed by ref, so if the handler replaces it,
                                // later iterations of this loop use the replaced project.
                                new MqApproval().HandleApprovalUpdated(action, actionsDB, ref project, session);
                                break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
            }
        }

        /// <summary>
        /// Starts every action that is not started and whose earliest start date has come, provided
        /// it heads a chain or its predecessor is complete. Returns false only on an exception;
        /// results of individual starts are not checked.
        /// </summary>
        private bool StartNextActions(MqCensusSessionCore session, MqActionCol actions, VNDataStore actionsDB, VNProject project)
        {
            try
            {
                ExecutableActions.ExecuteMode setting = (ExecutableActions.ExecuteMode)session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.ACTION_EXEC_MODE);
                // Test mode runs the cycle as Simulate, so no action started by it does its work.
                if (setting == ExecutableActions.ExecuteMode.Test)
                {
                    setting = ExecutableActions.ExecuteMode.Simulate;
                }
                foreach (VNAction action in actions)
                {
                    if (action != null)
                    {
                        // A PrevAction of 0 marks the head of a chain, which needs no predecessor
                        // check; continue keeps it from being tested again below.
                        if ((action.PrevAction == 0) && ((action.ExecStatus == VNAction.ExecutionStatus.NotStarted) && (action.EarliestStartDate <= DateTime.Now)))
                        {
                            this.StartAction(session.CenSessionApp, action, actionsDB.MQDataStore, project, setting);
                            continue;
                        }
                        // For example, if action B has PrevAction set to A's id, A is Complete, B
                        // is NotStarted and B's earliest start has passed, B starts. If A is not
                        // in the loaded collection, B does not start in this pass.
                        if (((action.ExecStatus == VNAction.ExecutionStatus.NotStarted) && actions.Exists(action.PrevAction)) && ((actions.Item(action.PrevAction).ExecStatus == VNAction.ExecutionStatus.Complete) && (action.EarliestStartDate <= DateTime.Now)))
                        {
                            this.StartAction(session.CenSessionApp, action, actionsDB.MQDataStore, project, setting);
                        }
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
                return false;
            }
        }

        /// <summary>
        /// Dispatches on action type to the matching handler and returns that handler's result.
        /// Unknown types return false, as do types 1 and 3 when a ticket already exists.
        /// </summary>
        private bool StartAction(IMqCenApp cenApp, VNAction actTemp, CMqDataStore actionsDB, VNProject project, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                bool flag = false;
                MqEventLog.LogInformation("Action #" + actTemp.ID + " (Type " + actTemp.ActionType + ")", MqEventLog.EventLogLevel.Debug);
                switch (actTemp.ActionType)
                {
                    case 1:
                        // A positive TicketID means the ticket was already created, so a second
                        // one is not opened.
                        if (actTemp.TicketID <= 0)
                        {
                            flag = new MqCMTicket().HandleCreateChangeMgmtTicket(actTemp, project, execMode);
                        }
                        break;

                    case 2:
                        flag = new MqCommand().HandleRunCommand(cenApp, project.MqProject, actTemp, actionsDB, execMode);
                        break;

                    case 3:
                        if (actTemp.TicketID <= 0)
                        {
                            flag = new MqHDTicket().HandleCreateHelpDeskTicket(actTemp, project, execMode);
                        }
                        break;

                    case 4:
                        flag = new MqManual().HandleStartManualAction(cenApp, actTemp, actionsDB, project.MqProject, execMode);
                        break;

                    case 5:
                        flag = new MqEmail().HandleSendEmail(cenApp, project.MqProject, actTemp, actionsDB, execMode);
                        break;

                    case 6:
                        flag = new MqApproval().HandleStartApprovalAction(cenApp, actTemp, actionsDB, project.MqProject, execMode);
                        break;

                    case 7:
                        flag = new MqActiveDirectory().HandleADTask(cenApp, project.MqProject, actTemp, actionsDB, execMode);
                        break;
                }
                return flag;
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
                return false;
            }
        }

        private bool SetResourceProvisionedStatus(MqCensusSessionCore session, VNDataStore resDatDB, VNDataStore actDatDB, actionEventType type, int empID)
        {
            try
            {
                MqEventLog.LogInformation("In SetResourceProvisionedStatus, type=" + type, MqEventLog.EventLogLevel.Debug);
                // Defaults are for provisioning: the target status is 4, and the filter keeps
                // resources whose Status is not 4, 5 or 9, or is null.
                int num = 4;
                string str = "(([Status] NOT IN (" + num + ", " + 5 + ", " + 9 + ")) OR [Status] IS NULL)";
                // For deprovisioning, the target becomes 5 and only resources with Status 9 are
                // selected.
                if (type == actionEventType.deprovisioning)
                {
                    num = 5;
                    str = "([Status]=" + 9 + ")";
                }
                // The left joins give one row per resource, action link and employee link, with
                // nActID null when the resource has no action link. A resource with several links
                // is handled once per row.
                string sql = "SELECT [tblDts].[nID], [tblActRes].[nActID], [tblEmpRes].[nEmpID] FROM (([tblDts] LEFT JOIN [tblActRes] ON [tblDts].[nID] = [tblActRes].[nResID]) LEFT JOIN [tblEmpRes] ON [tblDts].[nID] = [tblEmpRes].[nResID]) WHERE ((" + str + ") AND [nUsageType] = 1 AND [tShowInSummary]='-1')";
                // An empID of 0 or less adds no employee filter.
                if (empID > 0)
                {
                    sql = sql + " AND [tblEmpRes].[nEmpID]=" + empID;
                }
                MqEventLog.LogInformation("sql=" + sql, MqEventLog.EventLogLevel.Debug);
                DataSet set = resDatDB.ExecuteQuery(sql);
                // Nothing is changed unless the session has the resource project.
                if (((set != null) && (set.Tables[0].Rows.Count > 0)) && session.Projects.Exists(RESOURCE_PROJECT_ID))
                {
                    foreach (DataRow row in set.Tables[0].Rows)
                    {
                        int resourceID = row.GetL("nID");
                        int employeeID = row.GetL("nEmpID");
                        // Provisioning waits until all hiring approvals of the row's employee are
                        // complete; deprovisioning skips that check.
                        if ((type != actionEventType.provisioning) || new MqApproval().AllHiringApprovalActionsAreComplete(employeeID, actDatDB))
                        {
                            MqCenCore.Asset asset = new MqCenCore.Asset(session.Projects.Get((VNProject.ProjTemplate)RESOURCE_PROJECT_ID), resourceID);
                            // A resource with no linked action gets the target status at once.
                            // Otherwise the status is set only once all its defined actions are
                            // complete.
                            if (row.IsNull("nActID"))
                            {
                                MqEventLog.LogInformation("No actions for asset id:" + resourceID, MqEventLog.EventLogLevel.Debug);
                                asset.SetProvisioningStatus(num);
                            }
                            else
                            {
                                MqEventLog.LogInformation("There are actions for asset id:" + resourceID, MqEventLog.EventLogLevel.Debug);
                                if (this.ActionsAreTerminatedForResource(resourceID, actDatDB, 0, session))
                                {
                                    MqEventLog.LogInformation("All actions for " + resourceID + " are terminated", MqEventLog.EventLogLevel.Debug);
                                    asset.SetProvisioningStatus(num);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
                return false;
            }
        }

        /// <summary>
        /// Counts execution rows among the resource's defined action ids that are not Complete, and
        /// returns true when that count is 0. An empty id list returns true; a null list or an
        /// exception returns false. For example, ids 12 and 15 give IN(12,15), and one unfinished
        /// execution makes the count 1, so the result is false.
        /// </summary>
        private bool ActionsAreTerminatedForResource(int resourceID, VNDataStore actionsDat, int resourceStatus, MqCensusSessionCore session)
        {
            string sql = "";
            try
            {
                bool flag = false;
                int[] definedActionIDs = new MqCenCore.Asset(session.Projects.Get((VNProject.ProjTemplate)RESOURCE_PROJECT_ID), resourceID).GetDefinedActionIDs(resourceStatus);
                if (definedActionIDs != null)
                {
                    string str2 = string.Join<int>(",", definedActionIDs);
                    MqEventLog.LogInformation("actionIDs for " + resourceID + "=" + str2, MqEventLog.EventLogLevel.Debug);
                    if (str2 != "")
                    {
                        // ToString("d") writes the enum's numeric value into the SQL rather than
                        // its name.
                        sql = "SELECT Count([nActionID]) FROM [tblActionExec] WHERE [nActionID] IN(" + str2 + ") AND [nStatus]<>" + VNAction.ExecutionStatus.Complete.ToString("d");
                        flag = MqCenUtils.IfNullL(actionsDat.ExecuteScalar(sql)) == 0;
                    }
                    else
                    {
                        flag = true;
                    }
                }
                return flag;
            }
            catch (Exception exception)
            {
                // Logs the SQL built so far, which is still empty if the failure came before it
                // was built.
                MqEventLog.LogError("SQL:" + sql);
                MqEventLog.LogError(MqException.Wrap(exception));
                return false;
            }
        }

        /// <summary>
        /// True when any job row for this nID has status null or other than 3. A query failure
        /// returns false, which sends CheckForNewlyTerminatedEmployees down the full-termination
        /// branch.
        /// </summary>
        private bool EmployeeHasActiveJobs(int employeeID, VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                bool flag = false;
                string jobTable = this.GetJobTable(session);
                string sql = string.Concat(new object[] { "SELECT * FROM [", jobTable, "] WHERE [nID]=", employeeID, " AND ([Employment_Status] IS NULL OR [Employment_Status] <> ", 3, ")" });
                DataSet set = usersDB.ExecuteQuery(sql);
                if ((set != null) && (set.Tables[0].Rows.Count > 0))
                {
                    flag = true;
                }
                return flag;
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
                return false;
            }
        }

        /// <summary>
        /// Finds resources linked to the employee under this role id and queues each with status 5
        /// and the EmployeeChange event, using a new ExecutableActions instance per resource.
        /// Returns true even when none are found.
        /// </summary>
        private bool TerminateJobResources(VNDataStore resourcesDat, VNDataStore actionsDat, int empID, int jobID, MqCensusSessionCore session)
        {
            try
            {
                string sql = "SELECT [nResID] FROM [tblEmpRes] WHERE [nEmpID]=" + empID + " AND nRoleID = " + jobID;
                int[] iDs = resourcesDat.Execute_GetIDs(sql);
                if (iDs != null)
                {
                    foreach (int num in iDs)
                    {
                        new ExecutableActions(session).AddToBeExecuted(num, 5, VNAction.EventTypeEnum.EmployeeChange);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
                return false;
            }
        }

        /// <summary>
        /// True when another job row of the employee holds this role in the named column with
        /// status other than 3. The row that just ended is in status 3, so it is not counted. A
        /// failure returns false, which lets the role's resources be withdrawn.
        /// </summary>
        private bool EmployeeHasOtherJobsSameRole(int employeeID, int roleID, string roleFieldName, VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                bool flag = false;
                string jobTable = this.GetJobTable(session);
                // The column name is inserted as given, so callers pass only Job_Title, Department
                // or Unit.
                string sql = string.Concat(new object[] { "SELECT * FROM [", jobTable, "] WHERE [", roleFieldName, "]=", roleID, " AND [nID]=", employeeID, " AND [Employment_Status]<>", 3 });
                DataSet set = usersDB.ExecuteQuery(sql);
                if ((set != null) && (set.Tables[0].Rows.Count > 0))
                {
                    flag = true;
                }
                return flag;
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(MqException.Wrap(exception));
                return false;
            }
        }

        private string GetJobTable(MqCensusSessionCore session)
        {
            // Read from settings on every call, so a change applies to the next query.
            string setting = new ConfigurationItemManager(session).GetSettingValue(ConfigurationItemManager.Setting.MULTIPLE_EMPLOYMENTS_ENABLED);
            // A setting of exactly "1" (several jobs a user) selects tblUser_Employment; any other
            // value, including a missing one, selects tblUser.
            if (setting == "1")
            {
                return "tblUser_Employment";
            }
            return "tblUser";
        }
    }
}
