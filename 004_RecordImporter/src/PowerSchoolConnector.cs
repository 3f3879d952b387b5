/*
 * Runs PowerSchool student work for every PowerSchool individual-import rule in a session:
 * counting students, testing extensions, or importing users. Each public entry point loads the
 * rules, gets an OAuth client-credentials token per rule through GetAuthenticationToken, and hands
 * that token, the session and a UserImportRule to a PowerSchoolImporter. Rules are handled one
 * after another, and each token request and each import is waited on for up to twelve hours. Every
 * entry point catches and logs its own exceptions instead of passing them to the caller. A charge
 * sync stub and a helper that finds records without a linked transaction sit alongside.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Holds no instance state, so one connector can serve any number of sessions; all per-rule
    /// data lives in locals built inside each loop iteration.
    /// </summary>
    public class PowerSchoolConnector
    {
        /// <summary>
        /// 1000 * 60 * 60 * 12 = 43,200,000 ms, which is twelve hours and fits in an int. It is
        /// passed to Task.Wait as the blocking limit for both the token request and the import.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_PS = 1000 * 60 * 60 * 12; //12H
        public PowerSchoolConnector()
        {

        }

        /// <summary>
        /// Callers cannot await this method, so they get no signal when counting ends; results and
        /// errors only reach the event log. The conditions query goes unchanged to every rule's
        /// importer.
        /// </summary>
        public async void GetStudentsCount(MqCensusSessionCore session, string conditionsQuery)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - Start", MqEventLog.EventLogLevel.Debug);
                var rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Individual, ImportRule.SourceSystemType.PowerSchool, session);
                // A null collection logs a warning, while an empty one logs nothing between Start
                // and End.
                if (rules != null)
                {
                    if (rules.Count > 0)
                    {
                        session.Projects.GetUsersProject();
                        foreach (var rule in rules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount. Executing # rule: "+ rule.ID);
                            UserImportRule userImportRule = new UserImportRule(session, rule);
                            var getAuthenticationTokenTask = GetAuthenticationToken(rule);
                            // If the token task does not finish in time, Wait returns false and
                            // the rule is skipped with no log entry.
                            if (getAuthenticationTokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = getAuthenticationTokenTask.Result;
                                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount authToken=" + (string.IsNullOrEmpty(authToken) ? "" : "***"));
                                PowerSchoolImporter powerSchoolImporter = new PowerSchoolImporter(userImportRule, session, authToken);
                                // An exception thrown here leaves the loop for the catch below, so
                                // rules after the failing one are not counted.
                                await powerSchoolImporter.GetStudentCount(conditionsQuery);
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount: there are no import rules to execute", MqEventLog.EventLogLevel.Warning);
                }

                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - End", MqEventLog.EventLogLevel.Debug);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Follows the same load, authenticate and build steps as GetStudentsCount, but it runs the
        /// importer's extension test for each rule instead of a count.
        /// </summary>
        public async void TestPowerSchoolExtensions(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - Start", MqEventLog.EventLogLevel.Debug);
                var rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Individual, ImportRule.SourceSystemType.PowerSchool, session);
                if (rules != null)
                {
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rules: " + rules.Count);
                        session.Projects.GetUsersProject();
                        foreach (var rule in rules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rule: " + rule.ID);

                            UserImportRule userImportRule = new UserImportRule(session, rule);
                            var getAuthenticationTokenTask = GetAuthenticationToken(rule);
                            if (getAuthenticationTokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = getAuthenticationTokenTask.Result;
                                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions authToken=" + (string.IsNullOrEmpty(authToken) ? "" : "***"));
                                PowerSchoolImporter powerSchoolImporter = new PowerSchoolImporter(userImportRule, session, authToken);
                                await powerSchoolImporter.TestPowerSchoolExtensions();
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions: there are no import rules to execute", MqEventLog.EventLogLevel.Warning);
                }

                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - End", MqEventLog.EventLogLevel.Debug);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Imports users from PowerSchool using the automated rules that are due to run.
        /// </summary>
        /// <param name="session"></param>
        public async void ImportUsers(MqCensusSessionCore session) 
        {
            // Unlike the other entry points, this method blocks on the import with Wait as well as
            // on the token. A faulted import makes Wait throw, and that exception ends the whole
            // loop at the catch below.
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - Start", MqEventLog.EventLogLevel.Debug);
                var rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Individual, ImportRule.SourceSystemType.PowerSchool, session);
                if (rules != null)
                {
                    // Keeps only rules whose IsTimeToRun is true. If none are due, no rule runs
                    // and no warning is logged, because the warning only covers a null collection.
                    rules = rules.Where(r => r.IsTimeToRun()).ToList();
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rules: " + rules.Count, MqEventLog.EventLogLevel.Debug);
                        session.Projects.GetUsersProject();
                        foreach (var rule in rules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rule: " + rule.ID, MqEventLog.EventLogLevel.Debug);

                            UserImportRule userImportRule = new UserImportRule(session, rule);
                            var getAuthenticationTokenTask = GetAuthenticationToken(rule);
                            if (getAuthenticationTokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = getAuthenticationTokenTask.Result;
                                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers authToken=" + (string.IsNullOrEmpty(authToken) ? "" : "***"), MqEventLog.EventLogLevel.Debug);
                                // Without a token (its failure is logged) the rule is skipped and
                                // not marked as run.
                                if (string.IsNullOrEmpty(authToken))
                                    continue;
                                //Only students with an email are imported
                                userImportRule.SkipIfNoEmail = true;

                                PowerSchoolImporter powerSchoolImporter = new PowerSchoolImporter(userImportRule, session, authToken);
                                var task = powerSchoolImporter.Import();
                                if (task.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                                {
                                    MqEventLog.LogInformation("PowerSchoolConnector.GetUsers: Finished getting Users", MqEventLog.EventLogLevel.Debug);
                                    // The run is recorded only after Import completes within
                                    // twelve hours. A timeout logs a warning and leaves the rule
                                    // unrecorded.
                                    rule.SetLastRunData(1);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("PowerSchoolConnector.GetUsers: Timeout exceeded getting Users");
                                }

                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Warning);
                }
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - End", MqEventLog.EventLogLevel.Debug);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }

        /// <summary>
        /// Adds expires_in as a string to the base token response; Newtonsoft fills both this and
        /// the inherited access_token by matching JSON property names.
        /// </summary>
        class PowerSchoolOAuth : MqCenCore.SecurityToken.TokenResponse
        {
            public string expires_in { get; set; }
        }

        /// <summary>
        /// Builds a client-credentials request to the rule's service URL and returns the access
        /// token. Any failure is logged and ends in an empty string, never an exception.
        /// </summary>
        public async Task<string> GetAuthenticationToken(MqCenCore.ImportRule rule)
        {
            try
            {
                string strResponse = "";
                string strURL = rule.ServiceURL;
                string strClientID = rule.ClientID;
                string strClientSecret = rule.SecretKey;
                MqEventLog.LogInformation("PowerSchoolConnector.GetAuthenticationToken - strURL=" + strURL + "; strClientID=" + strClientID + "; strClientSecret=***", MqEventLog.EventLogLevel.Debug);

                // The client ID and secret are joined with a colon and Base64-encoded for HTTP
                // Basic authentication. For example, "id" and "key" become "id:key" and then
                // "aWQ6a2V5".
                var authenticationString = string.Format("{0}:{1}", strClientID, strClientSecret);
                var base64EncodedAuthenticationString = Convert.ToBase64String(Encoding.UTF8.GetBytes(authenticationString));

                // A new HttpClient is created per call and disposed at the end of it.
                using HttpClient httpClient08 = new HttpClient
                {
                    BaseAddress = new Uri(strURL)
                };
                // TryAddWithoutValidation adds the header as given without parsing it; the scheme
                // and credentials are formatted by hand above.
                httpClient08.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Basic {0}", base64EncodedAuthenticationString));

                // The relative path joins onto BaseAddress. That keeps any path in the service URL
                // only if the URL ends with a slash; otherwise its last segment is replaced.
                using var request = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
                string strContent = "grant_type=client_credentials";
                request.Content = new StringContent(strContent, Encoding.UTF8, "application/x-www-form-urlencoded");
                // ConfigureAwait(false) lets the rest of the method resume off the caller's
                // context, which matters because every caller blocks on this task with Wait.
                using var response = await httpClient08.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    strResponse = await response.Content.ReadAsStringAsync();
                }
                // On a non-success status strResponse stays empty, Newtonsoft returns null for it,
                // and reading access_token then throws. The catch below logs that and the method
                // returns the empty string.
                PowerSchoolOAuth powerSchoolOAuth = JsonConvert.DeserializeObject<PowerSchoolOAuth>(strResponse);
                return powerSchoolOAuth.access_token;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            // ImportUsers skips a rule given an empty token; the count and the extension test
            // still build the importer with it, so there failed authentication shows up later as
            // failed requests.
            return "";
        }

        /// <summary>
        /// Only writes a debug log entry; it reads and writes no charges.
        /// </summary>
        public void SyncCharges(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("SyncCharges", MqEventLog.EventLogLevel.Debug);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the IDs of the project's records whose Related_Money_Transaction column is null,
        /// built as an IS NULL condition for the record collection's ID query.
        /// </summary>
        private int[] GetRecordsThatNeedCreatingTxn(MqCensusSessionCore session, VNProject project)
        {
            // Stays null when the query throws, so callers get null rather than an empty array on
            // failure.
            int[] recordIDs = null;
            try
            {
                DtsRecordCollection records = project.Records;
                SQLStatementBuilder sqlstmt = new SQLStatementBuilder();
                sqlstmt.AddCondition_IsNull("Related_Money_Transaction");
                recordIDs = records.GetIDs(sqlstmt);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return recordIDs;
        }
     
    }
}
