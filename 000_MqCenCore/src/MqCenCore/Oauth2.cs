using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using VNDBUtils;

namespace MqCenCore
{
    public partial class ConfigurationItem
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Token_URL = new DeclaredDtsField(1401, "Token_URL");
        }
    }

    public partial class MqCensusSessionCore
    {
        /// <summary>
        /// The address the product is reached at by its users (setting record 1400).
        /// </summary>
        public string PublicURL()
        {
            DtsRecord record = Projects.Get(VNProject.ProjTemplate.Settings).Records.GetRecord(Oauth2.PUBLIC_URL_RECORD, false);
            return record == null ? "" : record.GetFieldValueS(ConfigurationItem.DtsFields.Value);
        }
    }

    /// <summary>
    /// The OAuth2 access token of a configuration record ([AccessToken], [ExpirationDate], [RefreshToken]).
    /// A token that is missing or expires within DUE_MINUTES is refreshed with the record's refresh token at
    /// its [Token_URL], else at Microsoft's token endpoint for its [TenantID].
    /// </summary>
    public class Oauth2
    {
        public const int PUBLIC_URL_RECORD = 1400;
        public const string MICROSOFT_TOKEN_URL = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";
        public const int DUE_MINUTES = 5;

        private string _token = "";

        public Oauth2()
        {
        }

        /// <summary>
        /// Refreshes the token of that OAuth2 record when it is due.
        /// </summary>
        public Oauth2(int id, MqCensusSessionCore session)
        {
            DtsRecord record = session.Projects.Get(VNProject.ProjTemplate.Oauth2).Records.GetRecord(id, false);
            if (record != null)
                RefreshToken(record, false);
        }

        /// <summary>
        /// The record's access token after the last refresh (or the current one when none was due).
        /// </summary>
        public string GetToken()
        {
            return _token;
        }

        /// <summary>
        /// Refreshes the record's token when it is due or forced; a refused refresh is logged and the record kept.
        /// The mail client (MailClientID, MailSecret) is used when the record has one, else ClientID, SecretKey.
        /// </summary>
        public bool RefreshToken(DtsRecord record, bool force)
        {
            try
            {
                _token = record.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
                if (!force && _token != "" && record.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate) > DateTime.Now.AddMinutes(DUE_MINUTES))
                    return true;
                string refresh = record.GetFieldValueS(ConfigurationItem.DtsFields.RefreshToken);
                if (refresh == "")
                {
                    MqEventLog.LogWarning("Oauth2: record " + record.ID + " has no refresh token.");
                    return false;
                }
                bool mail = record.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID) != "";
                NameValueCollection form = new NameValueCollection
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refresh },
                    { "client_id", record.GetFieldValueS(mail ? ConfigurationItem.DtsFields.MailClientID : ConfigurationItem.DtsFields.ClientID) },
                    { "client_secret", MqCenUtils.Decrypt(record.GetFieldValueS(mail ? ConfigurationItem.DtsFields.MailSecret : ConfigurationItem.DtsFields.SecretKey)) }
                };
                string scope = record.GetFieldValueS(ConfigurationItem.DtsFields.Scope);
                if (scope != "")
                    form.Add("scope", scope);
                string url = record.GetFieldValueS(ConfigurationItem.DtsFields.Token_URL);
                if (url == "")
                    url = string.Format(MICROSOFT_TOKEN_URL, record.GetFieldValueS(ConfigurationItem.DtsFields.TenantID));
                string answer;
                try
                {
                    using (WebClient client = new WebClient())
                        answer = Encoding.UTF8.GetString(client.UploadValues(url, form));
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                        MqEventLog.LogError("Oauth2: the refresh of record " + record.ID + " at " + url + " was refused: " + reader.ReadToEnd());
                    return false;
                }
                return SaveToken(record, JObject.Parse(answer));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Saves the token answer on the record: the access token, its expiry (now + expires_in) and the new refresh token.
        /// </summary>
        private bool SaveToken(DtsRecord record, JObject answer)
        {
            _token = (string)answer["access_token"] ?? "";
            FieldValueCollection values = new FieldValueCollection(record.Project);
            values.Add(ConfigurationItem.DtsFields.AccessToken, _token, "");
            values.Add(ConfigurationItem.DtsFields.ExpirationDate, DateTime.Now.AddSeconds((double?)answer["expires_in"] ?? 0), "");
            if (!string.IsNullOrEmpty((string)answer["refresh_token"]))
                values.Add(ConfigurationItem.DtsFields.RefreshToken, (string)answer["refresh_token"], "");
            MqEventLog.LogInformation("Oauth2: record " + record.ID + " has a new token, expiring " + values.Get(ConfigurationItem.DtsFields.ExpirationDate).Value);
            return record.Update(values);
        }
    }
}
