/*
 * Runs the OneRoster user imports that are due. ImportUsers loads the OneRoster user import rules
 * and keeps those whose time has come. For each rule it gets an OAuth access token from
 * GetAuthenticationToken and passes it to a OneRosterImporter, blocking on both tasks.
 * OneRosterOAuth is the shape the token reply is read into. OneRosterDataConverter is used by the
 * importer on each fetched page: it adjusts the location and homeroom columns for the school, then
 * converts every column through the user data converter using its mapped field.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter.Entities.OneRoster;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using VNDBUtils;

namespace RecordImporter
{
    public class OneRosterConnector
    {
        /// <summary>
        /// Milliseconds for Task.Wait, used both for the token request and for the whole import of
        /// one rule: 43200000 ms = 43200 s = 12 hours.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_OR = 43200000;

        public OneRosterConnector()
        {
        }

        /// <summary>
        /// Blocks with Wait rather than awaiting, so rules run one after another. An exception that
        /// escapes the loop is logged and leaves the remaining rules unrun.
        /// </summary>
        public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("Start", MqEventLog.EventLogLevel.Informational, "ImportUsers");
                // A null list is logged at Error level below. A list that is empty after filtering
                // logs only Start and End.
                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.USERS, ImportRule.SourceSystemType.ONEROSTER, session);
                if (rules != null)
                {
                    rules = rules.Where(r => r.IsTimeToRun()).ToList();
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("Executing # rules: " + rules.Count, MqEventLog.EventLogLevel.Informational, "ImportUsers");
                        Project proj = session.Projects.GetUsersProject();
                        foreach (ImportRule rule in rules)
                        {
                            MqEventLog.LogInformation("Executing rule #: " + rule.ID, MqEventLog.EventLogLevel.Informational, "ImportUsers");
                            UserImportRule impRule = new UserImportRule(session, rule);
                            Task<string> tskOAuth = GetAuthenticationToken(rule);
                            // A token request that outlasts the wait is not logged.
                            if (tskOAuth.Wait(MAX_WAITING_IMPORT_USERS_FROM_OR))
                            {
                                // Without a token (its failure is logged) the rule is skipped and
                                // not marked as run, as on a timeout.
                                string authToken = tskOAuth.Result;
                                MqEventLog.LogInformation("authToken received=" + !string.IsNullOrEmpty(authToken), MqEventLog.EventLogLevel.Informational, "ImportUsers");
                                if (string.IsNullOrEmpty(authToken))
                                    continue;
                                OneRosterImporter importer = new OneRosterImporter(impRule, session, authToken);
                                // Import catches and logs its own exceptions, so its task
                                // completes even when the import failed part way. Only a timeout
                                // keeps the rule from being marked as run.
                                if (importer.Import().Wait(MAX_WAITING_IMPORT_USERS_FROM_OR))
                                {
                                    MqEventLog.LogInformation("Finished getting Users", MqEventLog.EventLogLevel.Informational, "ImportUsers");
                                    rule.SetLastRunData(1);
                                }
                                else
                                    MqEventLog.LogWarning("OneRosterConnector.GetUsers: Timeout exceeded getting Users");
                            }
                        }
                    }
                }
                else
                    MqEventLog.LogInformation("OneRosterConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Error, "ImportUsers");


                MqEventLog.LogInformation("End", MqEventLog.EventLogLevel.Informational, "ImportUsers");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Posts a client-credentials grant with HTTP Basic authentication and returns access_token
        /// from the JSON reply, or "" on any failure.
        /// </summary>
        public async Task<string> GetAuthenticationToken(ImportRule rule)
        {
            string strResponse = "";
            try
            {
                string strURL = rule.ServiceURL;
                string strClientID = rule.ClientID;
                string strClientSecret = rule.SecretKey;
                MqEventLog.LogInformation("strURL=" + strURL + "; strClientID=" + strClientID, MqEventLog.EventLogLevel.Informational, "GetAuthenticationToken");
                // Base64 of "clientID:secret" in UTF-8; e.g. ID "a" and secret "b" give "a:b",
                // encoded as "YTpi".
                string encodedAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{strClientID}:{strClientSecret}"));
                using HttpClient client = new HttpClient { BaseAddress = new Uri(strURL + "/API/token") };
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Basic {encodedAuth}");
                using var request = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
                string strContent = "grant_type=client_credentials";

                request.Content = new StringContent(strContent, Encoding.UTF8, "application/x-www-form-urlencoded");
                using var res = await client.SendAsync(request).ConfigureAwait(false);
                // On a non-success status strResponse stays "", Json.NET reads that as null, and
                // reading access_token throws. The catch then logs the error and returns "".
                if (res.IsSuccessStatusCode == true)
                    strResponse = await res.Content.ReadAsStringAsync();

                OneRosterOAuth oauth = JsonConvert.DeserializeObject<OneRosterOAuth>(strResponse);
                return oauth.access_token;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }
    }

    /// <summary>
    /// Property names match the token reply's JSON keys, so Json.NET binds them without attributes;
    /// only access_token is read.
    /// </summary>
    class OneRosterOAuth
    {
        public string access_token { get; set; }
        public string token_type { get; set; }

        public string expires_in { get; set; }
    }

    class OneRosterDataConverter
    {
        /// <summary>
        /// When a school location is given, each row's mapped location column becomes the school's
        /// full name and a non-empty mapped homeroom teacher column is cleared. Every column is
        /// then converted. Null records do nothing; an exception is logged and leaves the remaining
        /// rows unconverted.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation)
        {
            try
            {
                // One converter serves the whole table and carries the rule, so each column
                // conversion sees the rule's mappings.
                UserDataConverter udc = new UserDataConverter(session);
                udc.ImportRule = rule;
                if (records != null)
                {
                    foreach (DataRow row in records.Rows)
                    {
                        if (schoolLocation != null)
                        {
                            // There must be a rule mapped for location; otherwise it won't import
                            MappedField locationMap = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (locationMap != null)
                            {
                                MqEventLog.LogInformation("Before convert, loc value = " + row[locationMap.ExternalFieldName].IfNull(), MqEventLog.EventLogLevel.Informational, "ConvertAll");
                                string locFullName = schoolLocation.ResolveFullName(3); // 3 = school
                                // Overwrites the source value, so every row of the page gets the
                                // same location.
                                row[locationMap.ExternalFieldName] = locFullName;
                                MqEventLog.LogInformation("After convert, loc value = " + row[locationMap.ExternalFieldName].IfNull(), MqEventLog.EventLogLevel.Informational, "ConvertAll");
                            }

                            MappedField homeroomMap = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (homeroomMap != null)
                            {
                                string homeroom = row[homeroomMap.ExternalFieldName].IfNull();
                                if (homeroom != "" && schoolLocation != null)
                                {
                                    string strEmpty = "";
                                    MqEventLog.LogInformation("Before convert, teacher value = " + homeroom, MqEventLog.EventLogLevel.Informational, "ConvertAll");
                                    // The source value is cleared rather than converted.
                                    row[homeroomMap.ExternalFieldName] = strEmpty;
                                    MqEventLog.LogInformation(" After convert, teacher value = " + row[homeroomMap.ExternalFieldName].IfNull(), MqEventLog.EventLogLevel.Informational, "ConvertAll");
                                }
                            }
                        }

                        MappedField categoryMap = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Category.ID).FirstOrDefault();
                        // Wraps the row with the rule's mappings; all column conversions below go
                        // through this one wrapper.
                        MappedDataRow mdr = new MappedDataRow(rule.MappedFields, row);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Find the rule corresponding to this column
                            MappedField map = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            udc.ConvertMappedDataRowColumn(col, mdr, map);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
