/*
 * Runs the SolarWinds connector through the shared connector base. The base class sets up the
 * Solarwinds export folder and runs the exporter when it is due, and Import then applies the asset
 * rule and the allocation rule in order.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Threading;

namespace RalmeVik
{
    internal class SolarWindsConnectorManager : BaseExtConnectorManager
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session"></param>
        public SolarWindsConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.UseSolarWindsConnector)
        {           
        }

        /// <summary>
        /// Subfolder name used for setup and the exporter path.
        /// </summary>
        protected override string DATA_EXPORT_FOLDER { get; } = "Solarwinds";

        /// <summary>
        /// Import the Solarwinds response
        /// </summary>
        public override void Import()
        {
            try
            {
                // Waits 4000 ms after each rule, about 8 seconds in total. An exception stops the
                // allocation import and is logged.
                int delay = 4000;
                ImportManagerTool impTool = new ImportManagerTool();
                impTool.Import(ImportManagerTool.ImportRuleID.Import_SolarWindsToAssets);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.Import_SolarWindsToAllocations);
                Thread.Sleep(delay);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
