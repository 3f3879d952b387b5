using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using VNDBUtils;

namespace RalmeVik
{
    /// <summary>
    /// This class handle the setup, execution and schedule of the various third party software external connectors.
    /// </summary>
    internal abstract class BaseExtConnectorManager
    {
        /// <summary>
        /// Each subclass names its own folder under the data export folder; the constructor reads
        /// it, so the value must not depend on subclass constructor state.
        /// </summary>
        protected abstract string DATA_EXPORT_FOLDER { get; }
        protected ScheduledTask _importRec;
        protected MqCensusSessionCore _session;

        /// <summary>
        /// Perform the import of data from exported sources
        /// </summary>
        public abstract void Import();
        public BaseExtConnectorManager(MqCensusSessionCore session, ConfigurationItem.RecordIDs configItemID)
        {
            _session = session;
            // The schedule and the local-connector flag both come from the Settings project record
            // chosen by configItemID.
            _importRec = new ScheduledTask(_session.Projects.Get(VNProject.ProjTemplate.Settings), configItemID);
            _importRec.SetEnabledFromInterval();
            MqEventLog.LogInformation("BaseExtConnectorManager.BaseExtConnectorManager Connector initializing:" + configItemID);
            ExtConnectorSetup setup = new ExtConnectorSetup();
            // Prepares the connector's export folder at construction, so it runs on every service
            // pass even when the connector is disabled.
            setup.Setup(System.IO.Path.Combine(VIZORInstallationPaths.DataExportFolder(), DATA_EXPORT_FOLDER));
        }
        /// <summary>
        /// True only when the scheduled task record is set to Yes; any other value counts as
        /// disabled.
        /// </summary>
        public bool Enabled
        {
            get { return _importRec.Enabled == YesNo.Values.Yes; }
        }

        /// <summary>
        /// Execute the getting of data and import, if applicable
        /// </summary>
        /// <typeparam name="T">A BaseExternalImportConnector</typeparam>
        /// <param name="session">A valid VIZOR session</param>
        public static void ExecuteImportTasks<T>(MqCensusSessionCore session) where T : BaseExtConnectorManager
        {
            // Any failure, including a missing constructor, is logged and swallowed so the
            // remaining service tasks still run.
            try
            {
                if (session != null)
                {
                    // Run the connector, get data, and import it.
                    T conn = Activator.CreateInstance(typeof(T), new object[] { session }) as T;
                    if (conn.Enabled)
                    {
                        conn.GetDataFromSource();
                        // Import runs on every enabled pass, even when no export ran this time,
                        // and then re-imports whatever files are already in the folder.
                        conn.Import();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Get data from the source if the connector tool is installed locally
        /// </summary>
        protected void GetDataFromSource()
        {
            try
            {
                // Check if connector tool is installed locally.
                if (_importRec != null && _importRec.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.UseLocalConnector) == 1)
                {
                    // Run the exporter tool
                    MqEventLog.LogInformation("BaseExtConnectorManager.GetDataFromSource. Using local connector to retrieve data from external source.", MqEventLog.EventLogLevel.MonitorDebugLvl6);
                    // The schedule gates only the local export, not the import that follows.
                    if (_importRec.IsTimeToRun())
                    {
                        bool status = ExportDataFromSource();
                        // The run is recorded only on success, so a failed export is retried on
                        // the next pass.
                        if (status)
                            _importRec.FinishRun();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns false only if starting the command throws; the exporter's own exit result is not
        /// checked here.
        /// </summary>
        protected bool ExportDataFromSource()
        {
            try
            {
                string com = System.IO.Path.Combine(VIZORInstallationPaths.DataExportFolder(), DATA_EXPORT_FOLDER, ExtConnector.EXPORTER_EXE);
                VNProcess vnp = new VNProcess();
                vnp.RunCommand(com, "");
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
