/*
 * Runs the SCCM connector through the shared connector base. The base class sets up the export
 * under the SCCM folder and runs the local exporter when it is due. Import then applies six import
 * rules in a fixed order, pausing after each one.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Threading;

namespace RalmeVik
{
    internal class SCCMConnectorManager : BaseExtConnectorManager
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session"></param>
        public SCCMConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.UseSCCMConnector)
        {
        }
        /// <summary>
        /// Subfolder of the data export folder, used for both setup and the exporter path.
        /// </summary>
        protected override string DATA_EXPORT_FOLDER { get; } = "SCCM";
        /// <summary>
        /// Import the SCCM response
        /// </summary>
        public override void Import()
        {
            try
            {
                // A 4000 ms pause after each of the six rules blocks the calling thread for about
                // 24 seconds in total.
                int delay = 4000;
                ImportManagerTool impTool = new ImportManagerTool();
                // The selection rules for hardware, software and network devices run before the
                // phone-asset, asset and allocation rules. An exception stops every rule after it
                // and is only logged.
                impTool.Import(ImportManagerTool.ImportRuleID.Import_Sel_Hardware_SCCM);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.Import_Sel_Software_SCCM);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.Import_Sel_NetDev_SCCM);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.Import_SCCMToPhoneAssets);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.Import_SCCMToAssets);
                Thread.Sleep(delay);
                impTool.Import(ImportManagerTool.ImportRuleID.Import_SCCMToAllocations);
                Thread.Sleep(delay);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
