using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Imports the JAMF users (JAMF Pro Classic API) with the JAMF import rule: the API at its
    /// [Service_URL], signed in with its [Username] and [Password], its mappings naming the values
    /// of the JAMF user record.
    /// </summary>
    public class JAMFImporter
    {
        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _rule;

        public JAMFImporter(MqCensusSessionCore session)
        {
            _session = session;
            _rule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.JAMF, session);
        }

        /// <summary>
        /// True when there is a JAMF rule and it is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get { return _rule != null && _rule.Enabled; }
        }

        /// <summary>
        /// Creates or updates a user for each JAMF user.
        /// </summary>
        public void SyncAll()
        {
            try
            {
                _rule.InitializeImport(true);
                string login = _rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Username) + ":" + MqCenUtils.Decrypt(_rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Password));
                List<JObject> users;
                using (WebClient web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    string url = _rule.ServiceURL.TrimEnd('/') + "/JSSResource/users";
                    Func<string, JObject> get = u =>
                    {
                        web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login));
                        web.Headers[HttpRequestHeader.Accept] = "application/json";
                        return JObject.Parse(web.DownloadString(u));
                    };
                    users = get(url)["users"].Select(u => (JObject)get(url + "/id/" + u["id"])["user"]).ToList();
                }
                _rule.TotalProcessed = users.Count;
                new UserImportRule(_session, _rule).Import(AzureImporter.ToTable(users), new string[0]);
                _rule.FinalizeImport(1);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
