using MqCenX20;
using MqDBTools404;

namespace MqCenInt
{
    /// <summary>
    /// Why actions are queued; the value is the [Event_Type] of an action record.
    /// </summary>
    public enum actionEventType
    {
        provisioning = 1,
        deprovisioning = 2
    }

    /// <summary>
    /// The action engine's entry points that the legacy app calls.
    /// </summary>
    public interface IMqHRITActionExec
    {
        void PerformActions(CMqProject actionsMqProject, IMqCenApp cenApp);
        void AddActionsToBeExecuted(CMqDataStore resourcesDat, CMqDataStore actionsDat, int employeeID, actionEventType type, IMqCenApp cenApp);
        void AddActionsToBeExecutedByResource(CMqDataStore resourcesDat, CMqDataStore actionsDat, int resourceID, int resourceStatus, actionEventType type, IMqCenApp cenApp);
    }
}
