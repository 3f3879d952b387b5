namespace MqUtilsNET
{
    /// <summary>
    /// The service thread that hosts a monitor; the monitor stops between projects and mailboxes
    /// once Running is false.
    /// </summary>
    public interface IMqServiceThread
    {
        bool Running { get; }
    }
}
