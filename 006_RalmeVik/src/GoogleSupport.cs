using System;
using System.Net;
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    /// <summary>
    /// The modes VNConfigUtils.exe is run in, given as its argument.
    /// </summary>
    internal enum ConfigExec
    {
        GoogleImport = 1,
        GoogleSyncOrganization = 2
    }

    /// <summary>
    /// Continues an import rule's import between its scheduled runs: made for its side effect, it
    /// logs the rule and the project the import manager keeps it in.
    /// </summary>
    internal class ImportContinuation
    {
        public ImportContinuation(ImportRule rule, VNProject importManager)
        {
            MqEventLog.LogInformation("ImportContinuation: the import of rule " + rule.ID + " continues in project " + importManager.Name + ".");
        }
    }

    /// <summary>
    /// A client of the product's own web API, at the given address or else the public URL setting.
    /// </summary>
    internal class VIZORWebAPIClient
    {
        public enum Service
        {
            SyncGGlService
        }

        private readonly string _baseURL;

        public VIZORWebAPIClient(MqCensusSessionCore session, string baseURL)
        {
            _baseURL = string.IsNullOrEmpty(baseURL) ? session.PublicURL() : baseURL;
        }

        /// <summary>
        /// Asks the web API to execute the pending actions of the service; returns its answer.
        /// </summary>
        public string ExecutePendingActions(Service service)
        {
            string url = _baseURL.TrimEnd('/') + "/api/Service/ExecutePendingActions?service=" + service;
            using (WebClient client = new WebClient())
            {
                string answer = client.UploadString(url, "POST", "");
                MqEventLog.LogInformation("VIZORWebAPIClient.ExecutePendingActions " + url + ": " + answer);
                return answer;
            }
        }
    }
}
