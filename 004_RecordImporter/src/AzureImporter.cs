using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Brings the Microsoft Graph users and devices into user accounts (with the Azure import rule's
    /// mappings) and assets. The rule is the MSAzure configuration record: Graph is at its [Service_URL]
    /// (the public one when empty), the bearer token is its [AccessToken] (kept fresh by the OAuth2
    /// refresh), else the token SetupAuthentication saved in its [Configuration].
    /// </summary>
    public class AzureImporter
    {
        public const string GRAPH_URL = "https://graph.microsoft.com";

        /// <summary>
        /// Device values kept on an asset; the first, the device's Graph ID, finds the asset again.
        /// </summary>
        private static readonly MappedField[] DEVICE_FIELDS =
        {
            new MappedField { FieldID = 3209, ExternalFieldName = "id" }, new MappedField { FieldID = 3200, ExternalFieldName = "displayName" },
            new MappedField { FieldID = 3202, ExternalFieldName = "manufacturer" }, new MappedField { FieldID = 3203, ExternalFieldName = "model" },
            new MappedField { FieldID = 3204, ExternalFieldName = "operatingSystem" }
        };

        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _rule;

        public AzureImporter(MqCensusSessionCore session)
        {
            _session = session;
            _rule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.Azure, session);
        }

        /// <summary>
        /// Runs SyncAll when the rule's time has come: a run is asked for, or it is enabled and its interval has passed.
        /// </summary>
        public void Sync()
        {
            if (_rule != null && _rule.IsTimeToRun())
                SyncAll();
        }

        /// <summary>
        /// Imports every Graph user and device, page by page. Returns true when it failed (no rule,
        /// a refused token, another error).
        /// </summary>
        public bool SyncAll()
        {
            try
            {
                if (_rule == null)
                {
                    MqEventLog.LogWarning("AzureImporter: there is no Azure import rule.");
                    return true;
                }
                _rule.InitializeImport(true);
                List<JObject> users = Get("users");
                List<JObject> devices = Get("devices");
                _rule.TotalProcessed = users.Count + devices.Count;
                new UserImportRule(_session, _rule).Import(ToTable(users), new string[0]);
                _rule.TotalImported += ExcelImporter.SaveAssets(_session, ToTable(devices), DEVICE_FIELDS, true);
                _rule.FinalizeImport(1);
                return false;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return true;
            }
        }

        /// <summary>
        /// The items of a Graph collection, following @odata.nextLink to the last page.
        /// </summary>
        private List<JObject> Get(string collection)
        {
            string token = _rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
            if (token == "")
                token = _rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Configuration);
            List<JObject> items = new List<JObject>();
            using (WebClient web = new WebClient { Encoding = Encoding.UTF8 })
            {
                for (string url = (_rule.ServiceURL == "" ? GRAPH_URL : _rule.ServiceURL.TrimEnd('/')) + "/v1.0/" + collection; url != null; )
                {
                    web.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                    JObject page = JObject.Parse(web.DownloadString(url));
                    items.AddRange(page["value"].Children<JObject>());
                    url = (string)page["@odata.nextLink"];
                }
            }
            MqEventLog.LogInformation("AzureImporter: " + items.Count + " " + collection + " read.");
            return items;
        }

        /// <summary>
        /// The JSON objects as a table with a text column for each plain value (not an object or a list).
        /// </summary>
        internal static DataTable ToTable(List<JObject> items)
        {
            DataTable table = new DataTable();
            foreach (JProperty p in items.SelectMany(i => i.Properties()).Where(p => p.Value is JValue && !table.Columns.Contains(p.Name)))
                table.Columns.Add(p.Name);
            foreach (JObject item in items)
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => (object)(item[c.ColumnName] as JValue)?.Value.IfNull() ?? "").ToArray());
            return table;
        }
    }
}
