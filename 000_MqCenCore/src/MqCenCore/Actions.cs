using System;
using System.Data;
using MqCenInt;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A queued run of an action: a row of [tblActionExec] with the action's record
    /// ([tblDts] of the actions project) it runs.
    /// </summary>
    public class VNAction
    {
        public enum ExecutionStatus
        {
            NotStarted = 0,
            Running = 1,
            Complete = 2,
            Failed = 3
        }

        /// <summary>
        /// Why the run was queued; the first two are the actionEventType values.
        /// </summary>
        public enum EventTypeEnum
        {
            Provisioning = 1,
            Deprovisioning = 2,
            EmployeeChange = 3
        }

        private readonly DataRow _row;

        public int ID { get; private set; }
        public int ExecID { get; private set; }
        public int ActionType { get; private set; }
        public int PrevAction { get; private set; }
        public int EmployeeID { get; private set; }
        public DateTime EarliestStartDate { get; private set; }
        public ExecutionStatus ExecStatus { get; private set; }
        public int TicketID { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// A row of the action's record joined with its run ([nExecID], [nStatus], [nTicketID]).
        /// </summary>
        public VNAction(DataRow row)
        {
            _row = row;
            ID = row.GetL("nID");
            ExecID = row.GetL("nExecID");
            ActionType = row.GetL("Action_Type");
            PrevAction = row.GetL("Prev_Action");
            EmployeeID = row.GetL("Employee_ID");
            EarliestStartDate = row.GetD("Earliest_Start_Date");
            ExecStatus = (ExecutionStatus)row.GetL("nStatus");
            TicketID = row.GetL("nTicketID");
            Name = Get("Name");
            Description = Get("Description");
        }

        /// <summary>
        /// A column of the action's record, such as [Command] or [Email_To].
        /// </summary>
        public string Get(string column)
        {
            return VNDataRow.Get(_row, column);
        }

        /// <summary>
        /// Records the run's status and ticket on its [tblActionExec] row.
        /// </summary>
        public void SetStatus(VNDataStore actionsDB, ExecutionStatus status, int ticketID)
        {
            actionsDB.Execute("UPDATE [tblActionExec] SET [nStatus] = @p0, [nTicketID] = @p1, [dtChanged] = @p2 WHERE [nID] = @p3", status, ticketID, DateTime.Now, ExecID);
            ExecStatus = status;
            TicketID = ticketID;
        }
    }

    /// <summary>
    /// Queues actions to run: a [tblActionExec] row each, NotStarted. An action is queued once per
    /// event, so a later call for the same event leaves it as it is.
    /// </summary>
    public class ExecutableActions
    {
        /// <summary>
        /// The ACTION_EXEC_MODE setting: Simulate logs each action and marks it Complete without
        /// doing its work.
        /// </summary>
        public enum ExecuteMode
        {
            Live = 0,
            Test = 1,
            Simulate = 2
        }

        private readonly MqCensusSessionCore _session;

        public ExecutableActions(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Queues the actions under the event of each action's own [Event_Type].
        /// </summary>
        public void AddToBeExecuted(int[] actionIDs)
        {
            Queue(actionIDs, 0);
        }

        public void AddToBeExecuted(int resourceID, int resourceStatus, actionEventType type)
        {
            AddToBeExecuted(resourceID, resourceStatus, (VNAction.EventTypeEnum)(int)type);
        }

        /// <summary>
        /// Queues the resource's actions for that status. A resource headed for 5 (and not there
        /// yet) is marked 9 until its actions are complete.
        /// </summary>
        public void AddToBeExecuted(int resourceID, int resourceStatus, VNAction.EventTypeEnum eventType)
        {
            Asset asset = new Asset(_session.Projects.Get(VNProject.ProjTemplate.Resources), resourceID);
            Queue(asset.GetDefinedActionIDs(resourceStatus), (int)eventType);
            if (resourceStatus == 5 && new DtsRecord(asset.Project, resourceID).GetFieldValueL(Asset.DtsFields.Status) != 5)
                asset.SetProvisioningStatus(9);
        }

        private void Queue(int[] actionIDs, int eventType)
        {
            VNDataStore store = _session.DataStore(VNDataStore.DataStoreType.action);
            foreach (int id in actionIDs)
            {
                int queued = store.Execute("INSERT INTO [tblActionExec] ([nActionID], [nStatus], [nEventType], [dtChanged]) SELECT [nID], 0, CASE WHEN @p1 = 0 THEN [Event_Type] ELSE @p1 END, @p2 FROM [tblDts] d WHERE [nID] = @p0"
                    + " AND NOT EXISTS (SELECT 1 FROM [tblActionExec] e WHERE e.[nActionID] = d.[nID] AND e.[nEventType] = CASE WHEN @p1 = 0 THEN d.[Event_Type] ELSE @p1 END)", id, eventType, DateTime.Now);
                MqEventLog.LogInformation("Action " + id + (queued > 0 ? " queued" : " is queued already or missing"), MqEventLog.EventLogLevel.Debug);
            }
        }
    }

    /// <summary>
    /// Resources past their [Expiry_Date] are deprovisioned.
    /// </summary>
    public class ExpiredAssets
    {
        public void TriggerActions(MqCensusSessionCore session)
        {
            VNDataStore store = session.Projects.Get(VNProject.ProjTemplate.Resources).DataStore(VNDataStore.DataStoreType.main);
            foreach (int id in store.Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [Expiry_Date] < @p0 AND ([Status] IS NULL OR [Status] NOT IN (5, 9))", DateTime.Now))
            {
                MqEventLog.LogInformation("Resource " + id + " has expired", MqEventLog.EventLogLevel.Debug);
                new ExecutableActions(session).AddToBeExecuted(id, 5, VNAction.EventTypeEnum.Deprovisioning);
            }
        }
    }

    /// <summary>
    /// A resource's [Requested_Status] is a pending request: its actions for that status are
    /// queued and the request is cleared.
    /// </summary>
    public class VNAssetMgr
    {
        public void HandlePendingRequests(MqCensusSessionCore session)
        {
            VNProject project = session.Projects.Get(VNProject.ProjTemplate.Resources);
            foreach (DataRow row in project.Records.Get("[Requested_Status] IS NOT NULL", "nID", "Requested_Status").Rows)
            {
                int status = row.GetL("Requested_Status");
                new ExecutableActions(session).AddToBeExecuted(row.GetL("nID"), status, status == 5 ? VNAction.EventTypeEnum.Deprovisioning : VNAction.EventTypeEnum.Provisioning);
                FieldValueCollection values = new FieldValueCollection(project);
                values.Add(Asset.DtsFields.Requested_Status, null, "");
                project.Records.Update(new[] { row.GetL("nID") }, values);
            }
        }
    }
}
