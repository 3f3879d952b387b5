/*
 * Runs the discovery connector through the shared connector base. The base class sets up the VAM
 * export folder and runs the exporter when it is due. Import then applies five import rules for
 * assets, software, users, phone assets and the discovery results, pausing after each one.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Threading;

namespace RalmeVik
{
    /// <summary>
    /// Class that manages the integration with the discovery connector, from the schedules to importing its results.
    /// </summary>
    internal class VecDiscoveryConnectorManager : BaseExtConnectorManager
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session"></param>
        public VecDiscoveryConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.UseVecDiscoveryConnector)
        {
        }

        /// <summary>
        /// Export subfolder for this connector; both the setup path and the exporter path are built
        /// from it.
        /// </summary>
        protected override string DATA_EXPORT_FOLDER { get; } = "VAM";
        /// <summary>
        /// Import the discovery results
        /// </summary>
        public override void Import()
        {
            try
            {
                // The 4000 ms pause after each of the five rules blocks the caller for about 20
                // seconds.
                int delay = 4000;
                ImportManagerTool impTool = new ImportManagerTool();
                // Rules run in this fixed order. An exception skips all later rules and is only
                // logged.
                impTool.Import(ImportManagerTool.ImportRuleID.AutoIntegrationCSUProdAssets);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.AutoIntegrationCSUProdSoftware);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.AutoIntegrationCSUProdUsers);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.AutoIntegrationPhoneAssets);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.AutoIntegrationVectorDiscovery);
                Thread.Sleep(delay);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
