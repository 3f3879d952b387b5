namespace MqHRITActionExec
{
    using MqCenCore;
    using MqCenX20;
    using MqDBTools404;
    using MqUtilsNET;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using VNDBUtils;

    /// <summary>
    /// The queued runs of actions, oldest first; Exists and Item find the latest run of an action
    /// by the action's ID.
    /// </summary>
    public class MqActionCol : IEnumerable<VNAction>
    {
        private readonly List<VNAction> runs = new List<VNAction>();
        private readonly Dictionary<int, VNAction> byAction = new Dictionary<int, VNAction>();

        /// <summary>
        /// Loads the runs of [tblActionExec] with their action records; a filter is a further
        /// condition on them. The users datastore is kept for the callers' form.
        /// </summary>
        public void Load(string filter, VNDataStore actionsDB, VNDataStore usersDB)
        {
            this.runs.Clear();
            this.byAction.Clear();
            string sql = "SELECT d.*, e.[nID] AS [nExecID], e.[nStatus], e.[nTicketID] FROM [tblActionExec] e INNER JOIN [tblDts] d ON d.[nID] = e.[nActionID]" + (filter == "" ? "" : " WHERE " + filter) + " ORDER BY e.[nID]";
            foreach (DataRow row in actionsDB.ExecuteQuery(sql).Tables[0].Rows)
            {
                VNAction action = new VNAction(row);
                this.runs.Add(action);
                this.byAction[action.ID] = action;
            }
        }

        public bool Exists(int actionID)
        {
            return this.byAction.ContainsKey(actionID);
        }

        public VNAction Item(int actionID)
        {
            return this.byAction[actionID];
        }

        public IEnumerator<VNAction> GetEnumerator()
        {
            return this.runs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// What every action handler shares: the run's status, the day's action log and the execute mode.
    /// </summary>
    internal static class MqActionRun
    {
        /// <summary>
        /// In Simulate mode an action is only logged and marked Complete.
        /// </summary>
        internal static bool Simulated(IMqCenApp cenApp, VNAction action, VNDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            if (execMode != ExecutableActions.ExecuteMode.Simulate)
            {
                return false;
            }
            Finish(cenApp, action, actionsDB, VNAction.ExecutionStatus.Complete, 0, "simulated");
            return true;
        }

        internal static bool Finish(IMqCenApp cenApp, VNAction action, VNDataStore actionsDB, VNAction.ExecutionStatus status, int ticketID, string note)
        {
            action.SetStatus(actionsDB, status, ticketID);
            new MqLogToFile(cenApp).LogAction("Action #" + action.ID + " '" + action.Name + "' (type " + action.ActionType + "): " + status + (note == "" ? "" : ", " + note));
            return status != VNAction.ExecutionStatus.Failed;
        }

        /// <summary>
        /// Does an action that finishes at once: Complete with the note the work gives, Failed
        /// when it throws.
        /// </summary>
        internal static bool Run(IMqCenApp cenApp, VNAction action, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode, Func<string> work)
        {
            VNDataStore store = new VNDataStore(actionsDB);
            if (Simulated(cenApp, action, store, execMode))
            {
                return true;
            }
            try
            {
                return Finish(cenApp, action, store, VNAction.ExecutionStatus.Complete, 0, work());
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
                return Finish(cenApp, action, store, VNAction.ExecutionStatus.Failed, 0, exception.Message);
            }
        }
    }
}
