/*
 * Keeps Google API OAuth data for one integration record. The data sits as JSON strings in the
 * shared SessionGsuite.Credentials list, and tokens whose key lacks "oauth_" are mirrored into the
 * Configuration field of a Google import rule. StoreAsync writes to the list and then to that
 * field. GetAsync reads the list first and, on a miss, falls back to the stored field. Each
 * database access opens its own trusted session and closes it in a finally block. Constructing a
 * store or clearing it resets the shared list, so in-memory entries from any earlier store are
 * lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Util.Store;
using Newtonsoft.Json;
using MqUtilsNET;
using MqCenCore;
using System.Data;
namespace GSuiteAPI
{
    public class GSuiteDataStore : IDataStore
    {
        /// <summary>
        /// Chooses which import rule holds the token; 0 means the first Google time-import rule.
        /// </summary>
        private int _integrationRecID;

        public GSuiteDataStore(int integrationRecID)
        {
            MqEventLog.LogInformation("GSuiteDataStore.GSuiteDataStore being created.", MqEventLog.EventLogLevel.Report);
            // Replaces the shared list rather than appending to it, so a new store starts with no
            // cached entries even if another store filled it earlier.
            SessionGsuite.Credentials = new List<Item>();
            _integrationRecID = integrationRecID;
        }

        public async Task ClearAsync()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearAsync: ", MqEventLog.EventLogLevel.Report);
            await Task.Run(() =>
            {
                SessionGsuite.Credentials = null;
                SessionGsuite.Credentials = new List<Item>();
            });
        }

        public async Task DeleteAsync<T>(string key)
        {
            MqEventLog.LogInformation("GSuiteDataStore.DeleteAsync: " + key, MqEventLog.EventLogLevel.Report);
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key MUST have a value");
            }

            await Task.Run(() =>
            {
                // FirstOrDefault yields null for an unknown key; List.Remove(null) then finds
                // nothing, so deleting a missing key is a no-op.
                var itemToDelete = SessionGsuite.Credentials.Where(y => y.Key == key).FirstOrDefault();
                SessionGsuite.Credentials.Remove(itemToDelete);
            });
        }

        /// <summary>
        /// Not async, so a key or lookup exception is rethrown directly to the caller rather than
        /// through the returned task.
        /// </summary>
        public Task<T> GetAsync<T>(string key)
        {
            T dataStoreReturnValue = default(T);
            try
            {

                MqEventLog.LogInformation("GSuiteDataStore.GetAsync: external key:" + key, MqEventLog.EventLogLevel.Report);
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentException("Key MUST have a value");
                }

                var item = SessionGsuite.Credentials.Where(x => x.Key == key).FirstOrDefault();
                if (item != null)
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, value found for key: " + key, MqEventLog.EventLogLevel.Report);
                    // Entries hold JSON written by StoreAsync, so T must match the type that was
                    // stored under this key.
                    dataStoreReturnValue = item == null ? default(T) : JsonConvert.DeserializeObject<T>(item.Value);
                }
                else
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, no entry found for key: " + key, MqEventLog.EventLogLevel.Report);
                    // On a miss, a non-"oauth_" key is read from the import rule; the result is
                    // returned but not added to the list, so every miss reads the database again.
                    string existingConnectionToken = null;
                    if (!key.Contains("oauth_"))
                    {
                        existingConnectionToken = GetTokenFromDB(_integrationRecID);
                        // An empty field, such as the one written by ClearToken, or a failed read
                        // (GetTokenFromDB returns "") leaves the result at default(T).
                        if (!String.IsNullOrEmpty(existingConnectionToken))
                            dataStoreReturnValue = JsonConvert.DeserializeObject<T>(existingConnectionToken);
                    }
                }
            }

            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return Task.FromResult(dataStoreReturnValue);
        }

        public async Task StoreAsync<T>(string key, T value)
        {
            await Task.Run(() =>
            {
                try
                {
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, key: " + key, MqEventLog.EventLogLevel.Report);
                    var jsonValueToStore = JsonConvert.SerializeObject(value);
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, storing value\nIn key: " + key, MqEventLog.EventLogLevel.Report);

                    // Keys stay unique because Add only runs when no entry exists; SingleOrDefault
                    // would throw if duplicates ever appeared.
                    var item = SessionGsuite.Credentials.SingleOrDefault(x => x.Key == key);
                    if (item == null)
                    {
                        SessionGsuite.Credentials.Add(new Item
                        {
                            Key = key,
                            Value = jsonValueToStore
                        });
                    }
                    else
                    {
                        item.Value = jsonValueToStore;
                    }
                    // This mirrors the "oauth_" rule in GetAsync. Each non-"oauth_" store
                    // overwrites the single saved field, so the last value written wins; a value
                    // that could not be saved fails the store.
                    if (!key.Contains("oauth_"))
                    {
                        if (!SaveTokenToDB(jsonValueToStore))
                            throw new InvalidOperationException("The token was not saved to the integration record " + _integrationRecID);
                    }
                }

                catch (Exception ex)
                {

                    MqEventLog.LogError(ex);
                    MqEventLog.LogError("GSuiteDataStore.StoreAsync:" + ex.InnerException?.Message);
                    throw ex;
                }


            });
        }

        /// <summary>
        /// Unlike ClearAsync, also blanks the saved database token so GetAsync cannot fall back to
        /// it; the save result is ignored.
        /// </summary>
        public void ClearToken()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearToken for integration:" + _integrationRecID, MqEventLog.EventLogLevel.Audit);
            SessionGsuite.Credentials = null;
            SessionGsuite.Credentials = new List<Item>();

            SaveTokenToDB("");
        }

        /// <summary>
        /// Returns "" when no rule is found or on any error, which is logged and swallowed, so
        /// callers cannot tell a missing token from a failed read.
        /// </summary>
        private string GetTokenFromDB(int integrationRecordID)
        {
            var returnValue = "";
            ImportRule googleConfig = null;
            MqCensusSessionCore mySession = new MqCensusSessionCore();

            try
            {

                // The service logon file supplies the user and session file for the trusted
                // session; the session is closed in finally whether or not the lookup succeeds.
                var logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                mySession.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, "<trusted-session-key>");

                // An id of 0 picks the first Google time-import rule, as SaveTokenToDB does.
                if (integrationRecordID != 0)
                    googleConfig = ImportRuleCollection.Get(integrationRecordID, mySession);
                else
                    googleConfig = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Time, ImportRule.SourceSystemType.Google, mySession);


                if (googleConfig != null)
                {
                    // The token is the whole Configuration field of the rule's record, read as
                    // JSON by GetAsync.
                    returnValue = MqCenUtils.IfNull(googleConfig.DtsRecord.GetFieldValue(ConfigurationItem.DtsFields.Configuration.ID));
                    MqEventLog.LogInformation("GSuiteDataStore.GetTokenFromDB, token value retrieved", MqEventLog.EventLogLevel.Report);
                }
            }

            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            finally
            {
                mySession.CloseSession();
            }

            return returnValue;
        }

        /// <summary>
        /// Uses the _integrationRecID field rather than a parameter, but follows the same
        /// rule-selection rule as GetTokenFromDB so both touch the same record.
        /// </summary>
        private bool SaveTokenToDB(string token)
        {
            bool returnValue = false;
            MqCensusSessionCore mySession = new MqCensusSessionCore();
            try
            {
                MqEventLog.LogInformation("Updating the Google config token", MqEventLog.EventLogLevel.Report);
                var logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                mySession.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, "<trusted-session-key>");

                ImportRule googleConfig = null;

                // For example, with _integrationRecID 0 the first Google time-import rule is
                // updated; with 42, rule 42 is updated.
                googleConfig = _integrationRecID != 0 ? ImportRuleCollection.Get(_integrationRecID, mySession) : ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Time, ImportRule.SourceSystemType.Google, mySession);

                if (googleConfig != null)
                {

                    // Builds a field set for the Configurations project holding only the
                    // Configuration field, so only that field is replaced in the update.
                    FieldValueCollection fvc = new FieldValueCollection(mySession.Projects.Get(VNProject.ProjTemplate.Configurations));
                    fvc.Add(ConfigurationItem.DtsFields.Configuration, token, "");
                    // Returns the update's result; it stays false when no rule matches or an
                    // exception is logged, which StoreAsync turns into InvalidOperationException.
                    returnValue = googleConfig.DtsRecord.Update(fvc, false);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            finally
            {
                mySession.CloseSession();
            }

            return returnValue;
        }
    }
}
