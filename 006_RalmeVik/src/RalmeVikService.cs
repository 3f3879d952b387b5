/*
 * Runs the service tasks on a System.Threading.Timer. OnStart fires
 * ServiceTasksExecuter.ExecuteAll at once (due time 0) and then every 15 minutes on a thread-pool
 * thread. OnStop disposes the timer so that no further runs start.
 */
using System.ServiceProcess;
using System.Threading;

namespace RalmeVik
{
    /// <summary>
    /// The service: runs the service tasks at start, then every INTERVAL_MINUTES.
    /// </summary>
    public class RalmeVikService : ServiceBase
    {
        public const int INTERVAL_MINUTES = 15;
        /// <summary>
        /// Kept in a field so the timer stays referenced for as long as the service runs.
        /// </summary>
        private Timer _timer;

        public RalmeVikService()
        {
            ServiceName = "RalmeVikService";
        }

        protected override void OnStart(string[] args)
        {
            _timer = new Timer(state => new ServiceTasksExecuter().ExecuteAll(), null, 0, INTERVAL_MINUTES * 60 * 1000);
        }

        protected override void OnStop()
        {
            _timer?.Dispose();
        }

        public static void Main()
        {
            ServiceBase.Run(new RalmeVikService());
        }
    }
}
