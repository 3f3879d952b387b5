namespace MqHRITActionExec
{
    using MqCenCore;
    using MqCenInt;
    using MqCenX20;
    using MqDBTools404;
    using System;
    using System.Data;
    using System.Linq;
    using VNDBUtils;

    /// <summary>
    /// Actions that wait on records of another project (tickets, tasks, approvals): the start
    /// makes the records, each with the run's ID in [Action_ID], and sets the action Running.
    /// </summary>
    internal static class MqRecordAction
    {
        internal static readonly DeclaredDtsField Name = new DeclaredDtsField(4000, "Name");
        internal static readonly DeclaredDtsField Description = new DeclaredDtsField(4001, "Description");
        internal static readonly DeclaredDtsField Status = new DeclaredDtsField(4002, "Status");
        internal static readonly DeclaredDtsField Action_ID = new DeclaredDtsField(4003, "Action_ID");
        internal static readonly DeclaredDtsField Employee_ID = new DeclaredDtsField(4004, "Employee_ID");
        internal static readonly DeclaredDtsField Approver = new DeclaredDtsField(4005, "Approver");

        /// <summary>
        /// One record per approver (a ticket or task has one with no approver); the last one's
        /// ID goes on the action.
        /// </summary>
        internal static bool Create(MqCensusSessionCore session, VNAction action, VNDataStore actionsDB, int projectID, string status, string[] approvers, ExecutableActions.ExecuteMode execMode)
        {
            if (MqActionRun.Simulated(session.CenSessionApp, action, actionsDB, execMode))
            {
                return true;
            }
            VNProject project = session.Projects.Get(projectID);
            int id = 0;
            foreach (string approver in approvers)
            {
                FieldValueCollection values = new FieldValueCollection(project);
                values.Add(Name, action.Name, "");
                values.Add(Description, action.Description, "");
                values.Add(Status, status, "");
                values.Add(Action_ID, action.ExecID, "");
                values.Add(Employee_ID, action.EmployeeID, "");
                values.Add(Approver, approver, "");
                id = project.Records.Add(values);
            }
            return MqActionRun.Finish(session.CenSessionApp, action, actionsDB, VNAction.ExecutionStatus.Running, id, project.Name + " record #" + id);
        }

        /// <summary>
        /// The action completes once every one of its records has the done status; a Rejected
        /// record fails it.
        /// </summary>
        internal static void Update(MqCensusSessionCore session, VNAction action, VNDataStore actionsDB, int projectID, string done)
        {
            DataTable records = session.Projects.Get(projectID).DataStore(VNDataStore.DataStoreType.main).ExecuteQuery("SELECT [Status] FROM [tblDts] WHERE [Action_ID] = @p0", action.ExecID).Tables[0];
            string[] statuses = records.Rows.Cast<DataRow>().Select(r => VNDataRow.Get(r, "Status")).ToArray();
            if (statuses.Contains("Rejected"))
            {
                MqActionRun.Finish(session.CenSessionApp, action, actionsDB, VNAction.ExecutionStatus.Failed, action.TicketID, "rejected");
            }
            else if (statuses.All(s => s == done))
            {
                MqActionRun.Finish(session.CenSessionApp, action, actionsDB, VNAction.ExecutionStatus.Complete, action.TicketID, done);
            }
        }
    }

    /// <summary>
    /// A change ticket: a record of the change management project, complete once Closed.
    /// </summary>
    public class MqCMTicket
    {
        private const int CHANGE_PROJECT_ID = 5;

        public bool HandleCreateChangeMgmtTicket(VNAction action, VNProject project, ExecutableActions.ExecuteMode execMode)
        {
            return MqRecordAction.Create(project.Session, action, project.DataStore(VNDataStore.DataStoreType.action), CHANGE_PROJECT_ID, "Open", new string[] { null }, execMode);
        }

        public void HandleUpdateChangeMgmtTicket(VNAction action, VNProject project)
        {
            MqRecordAction.Update(project.Session, action, project.DataStore(VNDataStore.DataStoreType.action), CHANGE_PROJECT_ID, "Closed");
        }
    }

    /// <summary>
    /// A help desk ticket: a record of the help desk project, complete once Closed.
    /// </summary>
    public class MqHDTicket
    {
        private const int HELPDESK_PROJECT_ID = 6;

        public bool HandleCreateHelpDeskTicket(VNAction action, VNProject project, ExecutableActions.ExecuteMode execMode)
        {
            return MqRecordAction.Create(project.Session, action, project.DataStore(VNDataStore.DataStoreType.action), HELPDESK_PROJECT_ID, "Open", new string[] { null }, execMode);
        }

        public void HandleUpdateHelpDeskTicket(VNAction action, VNProject project)
        {
            MqRecordAction.Update(project.Session, action, project.DataStore(VNDataStore.DataStoreType.action), HELPDESK_PROJECT_ID, "Closed");
        }
    }

    /// <summary>
    /// A manual action: a task record of the tasks project, complete once marked Done.
    /// </summary>
    public class MqManual
    {
        private const int TASKS_PROJECT_ID = 7;

        public bool HandleStartManualAction(IMqCenApp cenApp, VNAction action, CMqDataStore actionsDB, CMqProject project, ExecutableActions.ExecuteMode execMode)
        {
            return MqRecordAction.Create(new MqCensusSessionCore(cenApp), action, new VNDataStore(actionsDB), TASKS_PROJECT_ID, "Open", new string[] { null }, execMode);
        }

        public void HandleActionUpdated(VNAction action, VNDataStore actionsDB, VNProject project)
        {
            MqRecordAction.Update(project.Session, action, actionsDB, TASKS_PROJECT_ID, "Done");
        }
    }

    /// <summary>
    /// An approval: a Pending record of the approvals project for each of the action's
    /// [Approvers] (comma separated), complete once all are Approved.
    /// </summary>
    public class MqApproval
    {
        private const int APPROVALS_PROJECT_ID = 20;

        public bool HandleStartApprovalAction(IMqCenApp cenApp, VNAction action, CMqDataStore actionsDB, CMqProject project, ExecutableActions.ExecuteMode execMode)
        {
            string[] approvers = action.Get("Approvers").Split(',').Select(a => a.Trim()).Where(a => a != "").ToArray();
            return MqRecordAction.Create(new MqCensusSessionCore(cenApp), action, new VNDataStore(actionsDB), APPROVALS_PROJECT_ID, "Pending", approvers, execMode);
        }

        public void HandleApprovalUpdated(VNAction action, VNDataStore actionsDB, ref VNProject project, MqCensusSessionCore session)
        {
            MqRecordAction.Update(session, action, actionsDB, APPROVALS_PROJECT_ID, "Approved");
        }

        /// <summary>
        /// True when none of the employee's provisioning (hiring) approval actions lacks a
        /// Complete run.
        /// </summary>
        public bool AllHiringApprovalActionsAreComplete(int employeeID, VNDataStore actionsDB)
        {
            string sql = "SELECT COUNT(*) FROM [tblDts] d WHERE [Action_Type] = 6 AND [Event_Type] = @p1 AND [Employee_ID] = @p0 AND NOT EXISTS (SELECT 1 FROM [tblActionExec] e WHERE e.[nActionID] = d.[nID] AND e.[nStatus] = @p2)";
            return MqCenUtils.IfNullL(actionsDB.ExecuteScalar(sql, employeeID, actionEventType.provisioning, VNAction.ExecutionStatus.Complete)) == 0;
        }
    }
}
