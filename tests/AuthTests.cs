using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using GSuiteAPI;
using MqCenCore;
using Newtonsoft.Json.Linq;
using VNDBUtils;
using Xunit;
using F = MqCenCore.ConfigurationItem.DtsFields;

namespace Tests
{
    /// <summary>
    /// The stand-in server on a copy of its sample data (Graph token graph-token-1; OAuth2 tenant contoso, client
    /// azure-app, secret azure-secret, refresh token refresh-1).
    /// </summary>
    public sealed class StandInApi : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "vn-api-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process _server;

        public StandInApi()
        {
            // The sample data is found three directories above the test binaries.
            string sample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/StandInServer/sample-data"));
            foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the sample folder, so subfolders such as
                // graph/ are recreated under Data.
                string to = Path.Combine(Data, f.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Starts the server process on Data and returns the port it listens on.
            _server = TestInstall.StandInServer(Data, out Port);
        }

        public string URL => "http://127.0.0.1:" + Port + "/";

        public void Dispose()
        {
            // The server is killed before Data is deleted, so no request is still reading the
            // files.
            _server.Kill();
            _server.Dispose();
            Directory.Delete(Data, true);
        }
    }

    /// <summary>
    /// MSAuthController over HTTP on the site of WebTests, the OAuth2 token refresh, and the GSuiteAPI
    /// token store. The MSAzure record 416 is the Azure import rule and the mail OAuth2 record.
    /// </summary>
    public class AuthTests : IClassFixture<WebSite>, IClassFixture<StandInApi>
    {
        private const int Azure = 416;
        private readonly WebSite _site;
        private readonly StandInApi _api;
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _config;
        private readonly HttpClient _browser;

        public AuthTests(WebSite site, StandInApi api)
        {
            _site = site;
            _api = api;
            // Process-wide, so product code in this process and child processes started later
            // resolve the site's install root.
            Environment.SetEnvironmentVariable("VN_INSTALL_DIR", site.Install.Root);
            _session = site.Install.Open();
            _config = _session.Projects.Get(VNProject.ProjTemplate.MSAzure);
            // Redirects are not followed, so Location can read the target. The cookie container
            // keeps the sign-in session between calls, as StandInSignIn followed by
            // IsAuthenticated requires.
            _browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = _site.Client.BaseAddress };
        }

        private string Text(string path)
        {
            return _browser.GetAsync(path).Result.Content.ReadAsStringAsync().Result;
        }

        private string Location(string path)
        {
            // Null when the answer is not a redirect; a relative target stays relative.
            return _browser.GetAsync(path).Result.Headers.Location?.OriginalString;
        }

        private void Set(int id, params object[] fieldsAndValues)
        {
            // Arguments alternate field and value, and the update must succeed for the test to go
            // on.
            FieldValueCollection v = new FieldValueCollection(_config);
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
                v.Add((Field)fieldsAndValues[i], fieldsAndValues[i + 1], "");
            Assert.True(new DtsRecord(_config, id).Update(v));
        }

        /// <summary>
        /// An OAuth2 record of the sample mail client, refreshed at the stand-in.
        /// </summary>
        private int Record(string token, DateTime expiry, string secret = "azure-secret")
        {
            int id = _config.Records.Add(new FieldValueCollection(_config));
            Set(id, F.TenantID, "contoso", F.MailClientID, "azure-app", F.MailSecret, secret, F.RefreshToken, "refresh-1", F.AccessToken, token, F.ExpirationDate, expiry,
                F.Token_URL, _api.URL + "contoso/oauth2/v2.0/token");
            return id;
        }

        private string Value(int id, Field field)
        {
            return new DtsRecord(_config, id).GetFieldValueS(field);
        }

        [Fact]
        public void SyncAllImportsFromGraph_ARefusedTokenAnswersError()
        {
            Set(Azure, F.Service_URL, _api.URL, F.AccessToken, "graph-token-1");
            JObject answer = JObject.Parse(Text("MSAuth/SyncAll"));
            Assert.True((bool)answer["Result"]);
            Assert.Equal(1, new VNDataStore(Path.Combine(_site.Install.Root, "Data", "users.db")).ExecuteScalar("SELECT COUNT(*) FROM [tblDts] WHERE [Name] = 'adelev@contoso.example'").IfNullL());
            Set(Azure, F.AccessToken, "refused");
            answer = JObject.Parse(Text("MSAuth/SyncAll"));
            Assert.False((bool)answer["Result"]);
            Assert.Equal("error on SyncAll", (string)answer["Message"]);
            string ini = Path.Combine(_site.Install.Root, "ServiceLogon.ini");
            // With the logon ini moved away, SyncAll must also fail. The finally block restores it
            // because the site fixture is shared by later tests.
            File.Move(ini, ini + ".off");
            try
            {
                Assert.False((bool)JObject.Parse(Text("MSAuth/SyncAll"))["Result"]);
            }
            finally
            {
                File.Move(ini + ".off", ini);
            }
        }

        [Fact]
        public void StandInSignInSignsTheUserIntoTheProductAndOut()
        {
            // The sign-in below uses different letter case for the email, so the test expects a
            // case-insensitive match to this user.
            new VNDataStore(Path.Combine(_site.Install.Root, "Data", "users.db")).Execute("INSERT INTO [tblDts] ([Name], [Email]) VALUES ('carol', 'carol@school.org')");
            Assert.Equal("False", Text("MSAuth/IsEnabled"));
            Set((int)ConfigurationItemManager.Setting.SYSTEM_ENABLE_AZURE_AUTH, F.Value, "1");
            Assert.Equal("True", Text("MSAuth/IsEnabled"));
            Assert.Equal("False", Text("MSAuth/IsAuthenticated"));
            Text("StandInSignIn?user=Carol@school.org");
            Assert.Equal("True", Text("MSAuth/IsAuthenticated"));
            Assert.Equal("Carol@school.org", Text("MSAuth/GetUser"));
            string redirect = Location("MSAuth/GetIdentity");
            Assert.StartsWith("/connect/logon.asp?UserName=carol&token=", redirect);
            // The second &-part is token=<value>, and the first six characters are cut off; for
            // example, "token=AB12" gives AB12.
            string token = redirect.Split('&')[1].Substring(6);
            Assert.Equal("carol", new ViewSessionMgr(_session).Find(token).Single().Logon.LogonName);
            Text("StandInSignIn?user=nobody");
            // A signed-in name with no matching user redirects to the plain logon page without
            // parameters.
            Assert.Equal("/connect/logon.asp", Location("MSAuth/GetIdentity"));
            Text("MSAuth/LogOut");
            Assert.Equal("False", Text("MSAuth/IsAuthenticated"));
        }

        [Fact]
        public void MailRedirectsToTheAuthorizeURLOfTheRecordsMailClient()
        {
            Set(Azure, F.MailClientID, "azure-app", F.TenantID, "contoso");
            Uri authorize = new Uri(Location("MSAuth/Mail/" + Azure));
            Assert.Equal("https://login.microsoftonline.com/contoso/oauth2/v2.0/authorize", authorize.GetLeftPart(UriPartial.Path));
            Assert.Contains("client_id=azure-app&redirect_uri=" + Uri.EscapeDataString(_session.PublicURL() + "MSAuth/mail_step2/"), authorize.Query);
            // The state is the record id, a dot and 32 uppercase hex characters.
            Assert.Matches("&state=" + Azure + "\\.[0-9A-F]{32}$", authorize.Query);
            // Record 415 has no mail client set up, so the endpoint redirects to the not-enabled
            // page.
            Assert.Equal("/connect/AzureAD/NotEnabled.htm", Location("MSAuth/Mail/415"));
        }

        [Fact]
        public void MailStep2RefreshesTheRecordsTokenAfterTheUnreachableExchange()
        {
            int id = Record("old", DateTime.Now.AddHours(1));
            // A state of just the record id is refused, and the stored token must stay unchanged.
            Assert.Equal("/connect/AzureAD/NotEnabled.htm", Location("MSAuth/Mail_step2?state=" + id + "&code=abc"));
            Assert.Equal("old", Value(id, F.AccessToken));
            // Takes the state parameter from the authorize URL, the last part of its query, so
            // step 2 accepts it. The test expects the record's token to be refreshed afterwards.
            Location("MSAuth/Mail_step2?" + new Uri(Location("MSAuth/Mail/" + id)).Query.Split('&').Last() + "&code=abc");
            Assert.NotEqual("old", Value(id, F.AccessToken));
            Assert.Contains("mail_step3: start", _site.Log);
            Assert.Contains("mail_step2 new token received:True", _site.Log);
        }

        [Fact]
        public void TokenRefreshRenewsANearlyExpiredToken_ARefusedOneIsLoggedAndKept()
        {
            int due = Record("old", DateTime.Now.AddMinutes(2)), refused = Record("old", DateTime.Now.AddMinutes(-1), "wrong");
            // Constructing Oauth2 refreshes the record when due, and these calls are made only for
            // that effect.
            new Oauth2(due, _session);
            new Oauth2(refused, _session);
            Assert.NotEqual("old", Value(due, F.AccessToken));
            Assert.NotEqual("refresh-1", Value(due, F.RefreshToken));
            // A refreshed expiry should be about 3600 seconds ahead; the range allows for the time
            // the call took.
            Assert.InRange(new DtsRecord(_config, due).GetFieldValueD(F.ExpirationDate), DateTime.Now.AddSeconds(3590), DateTime.Now.AddSeconds(3601));
            Assert.Equal("old", Value(refused, F.AccessToken));
            Assert.Equal("refresh-1", Value(refused, F.RefreshToken));
            Assert.Contains("invalid_client", _site.Log);
        }

        [Fact]
        public void GSuiteTokensExampleStoresReadsDeletesAndClears()
        {
            int google = _config.Records.Add(new FieldValueCollection(_config));
            // Marks the new record as a Google import rule, so the example runs against both this
            // record and rule 0.
            Set(google, F.Item_Type, 4, F.Entity_Type, (int)ImportRule.ImportEntityType.Time, F.Source_System, (int)ImportRule.SourceSystemType.Google);
            foreach (int rule in new[] { google, 0 })
            {
                ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Examples.exe") + " gsuite-tokens " + rule + " ann") { UseShellExecute = false, RedirectStandardOutput = true };
                psi.EnvironmentVariables["VN_INSTALL_DIR"] = _site.Install.Root;
                using (Process p = Process.Start(psi))
                {
                    string[] lines = p.StandardOutput.ReadToEnd().Split('\n');
                    // The first output line is "stored: <token>, ...", so the token is its second
                    // word without the comma.
                    string token = lines[0].Split(' ')[1].TrimEnd(',');
                    Assert.StartsWith("access-", token);
                    Assert.Equal("stored: " + token + ", oauth_state state-1", lines[0]);
                    Assert.Equal("new session: " + token + ", oauth_state (none)", lines[1]);
                    Assert.Equal("deleted and cleared: " + token, lines[2]);
                    Assert.Equal("token cleared: (none)", lines[3]);
                }
            }
        }

        [Fact]
        public void DataStoreRefusesAnEmptyKey()
        {
            GSuiteDataStore store = new GSuiteDataStore(_config.Records.Add(new FieldValueCollection(_config)));
            // ThrowsAsync returns a task, and Wait makes a failed assertion surface in this test.
            Assert.ThrowsAsync<ArgumentException>(() => store.GetAsync<string>("")).Wait();
        }

        [Fact]
        public void RefreshIsDueWithoutATokenOrNearExpiry_OrWhenForced()
        {
            // The first record expires five minutes beyond the due window; the second has no
            // token, so it is refreshed even though it expires an hour from now.
            int current = Record("current", DateTime.Now.AddMinutes(Oauth2.DUE_MINUTES + 5)), none = Record("", DateTime.Now.AddHours(1));
            Oauth2 o = new Oauth2(current, _session);
            Assert.Equal("current", o.GetToken());
            Assert.Equal("current", Value(current, F.AccessToken));
            new Oauth2(none, _session);
            Assert.NotEqual("", Value(none, F.AccessToken));
            // Passing true forces a refresh of a token that is not yet due, and the new token is
            // both returned and stored.
            o.RefreshToken(new DtsRecord(_config, current), true);
            Assert.NotEqual("current", o.GetToken());
            Assert.Equal(o.GetToken(), Value(current, F.AccessToken));
        }
    }
}
