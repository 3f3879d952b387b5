/*
 * Parses the command's arguments and opens a trusted session from the service logon file. It then
 * hands the asset and action datastores' MQDataStore objects, the ID and the event type to
 * MqHRITActionExec, which queues the actions. Finally it prints the row count of [tblActionExec].
 * The exit code is 2 for bad usage, 1 when the session does not open and 0 otherwise.
 */
using System;
using MqCenCore;
using MqCenInt;
using VNDBUtils;

namespace Examples
{
    /// <summary>
    /// The legacy app's calls into 003's COM entry points, with its session object and datastores:
    /// actions-add EMPLOYEE_ID [provisioning|deprovisioning]: queues the employee's actions of that event (default provisioning).
    /// actions-add-by-resource RESOURCE_ID STATUS: queues the resource's actions for that status (5 deprovisions).
    /// </summary>
    public static class ActionExamples
    {
        public static int Add(string[] args, bool byResource)
        {
            actionEventType type = actionEventType.provisioning;
            // By resource, the command, ID and status are all required (3 arguments); otherwise
            // the command and ID are required (2), plus an optional event type. For example,
            // "actions-add 42" keeps provisioning, while "actions-add 42 deprovisioning" parses to
            // deprovisioning.
            if (args.Length < (byResource ? 3 : 2) || !int.TryParse(args[1], out int id) || (!byResource && args.Length > 2 && !Enum.TryParse(args[2], out type)))
            {
                Console.Error.WriteLine(byResource ? "usage: Examples.exe actions-add-by-resource RESOURCE_ID STATUS" : "usage: Examples.exe actions-add EMPLOYEE_ID [provisioning|deprovisioning]");
                return 2;
            }
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile, "<examples-session-key>"))
            {
                Console.Error.WriteLine("no install at " + VIZORInstallationPaths.Root());
                return 1;
            }
            VNDataStore actions = session.DataStore(VNDataStore.DataStoreType.action);
            MqHRITActionExec.MqHRITActionExec exec = new MqHRITActionExec.MqHRITActionExec();
            if (byResource)
            {
                int status = MqCenUtils.IfNullL(args[2]);
                // Status 5 queues deprovisioning; any other status queues provisioning.
                exec.AddActionsToBeExecutedByResource(session.DataStore(VNDataStore.DataStoreType.asset).MQDataStore, actions.MQDataStore, id, status, status == 5 ? actionEventType.deprovisioning : actionEventType.provisioning, session.CenSessionApp);
            }
            else
            {
                exec.AddActionsToBeExecuted(session.DataStore(VNDataStore.DataStoreType.asset).MQDataStore, actions.MQDataStore, id, type, session.CenSessionApp);
            }
            // Counts every row in the table, including rows queued before this call.
            Console.WriteLine("queued runs in the install: " + actions.ExecuteScalar("SELECT COUNT(*) FROM [tblActionExec]"));
            return 0;
        }
    }
}
