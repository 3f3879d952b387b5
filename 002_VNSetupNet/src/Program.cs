/*
 * Runs a one-time setup when no other copy of this process is running: it forces the application
 * setup, then sets up four connector folders under the data export folder. If another copy is
 * found, it only logs and exits.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.IO;
using System.Runtime.Remoting.Messaging;

namespace VNSetupNet
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // A null result means no other running instance was found, so this process does
                // the setup.
                if (VNProcess.FindSameProcessRunningInstance() == null)
                {
                    MqEventLog.LogInformation("Running first instance. Command:" + Environment.CommandLine);
                    ApplicationSetup setup = new ApplicationSetup();
                    setup.ForceSetup();
                    ExtConnectorSetup extConnectorSetup = new ExtConnectorSetup();
                    // Each connector gets its own subfolder of the data export folder, set up in
                    // the order listed.
                    extConnectorSetup.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), "SCCM"));
                    extConnectorSetup.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), "VAM"));
                    extConnectorSetup.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), "Lansweeper"));
                    extConnectorSetup.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), "Solarwinds"));
                }
                else
                {
                    MqEventLog.LogInformation("Exiting the current process since another instance is running. Current process:" + Environment.CommandLine);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining setup steps; the error is logged and the process
                // exits without rethrowing.
                MqEventLog.LogError(ex);
            }
        }
    }
}
