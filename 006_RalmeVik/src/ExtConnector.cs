/*
 * Constants for the external connectors: the exporter executable file name and the local-connector
 * field name.
 */
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    internal class ExtConnector
    {
        public const string EXPORTER_EXE = "VNExtConnector.exe";
        public const string FLD_USE_LOCAL_CONNECTOR = "UseLocalConnector";

    }
}
