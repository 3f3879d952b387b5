/*
 * Drives the web service's controllers over real HTTP against one shared install whose rows are
 * written straight into its databases. WebSite builds the install, inserts logons, virtual
 * directories, views, a report, icons, resource URLs and a choice table, and sets the UI culture.
 * It then starts the site on a free port through scripts/web.sh and stops it on dispose. WebTests
 * gets that single WebSite as a class fixture, so every test sees the same rows, including the
 * view session one dispatcher test adds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using MqCenCore;
using VNDBUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// An install with a user's rows (a signed-in logon "tok" of alice, an expired one, two virtual
    /// directories, web views v and w with a report, a view session, resources records with URLs, a choice
    /// field, icons), and the site started on it by scripts/web.sh.
    /// </summary>
    public sealed class WebSite : IDisposable
    {
        public readonly TestInstall Install = new TestInstall();
        public readonly VNDataStore Census;
        public readonly int Port;
        public readonly HttpClient Client;

        public WebSite()
        {
            // census.db and asset.db are opened as plain data stores, so the rows below go in
            // directly rather than through a session.
            Census = new VNDataStore(Path.Combine(Install.Root, "Data", "census.db"));
            VNDataStore asset = new VNDataStore(Path.Combine(Install.Root, "Data", "asset.db"));
            Directory.CreateDirectory(Path.Combine(Install.Root, "Data", "Icons"));
            File.WriteAllBytes(Path.Combine(Install.Root, "Data", "Icons", "r5.png"), new byte[] { 137, 80, 78, 71, 1, 2, 3 });
            // Token tok of alice expires a day from now and old of bob expired a day ago, giving
            // one valid and one expired logon.
            Census.Execute("INSERT INTO [tblLogons] ([nID], [LogonName], [Token], [dExpiration]) VALUES (1, 'alice', 'tok', @p0), (2, 'bob', 'old', @p1)", DateTime.Now.AddDays(1), DateTime.Now.AddDays(-1));
            // connect1 allows one session and alice's session on view v already uses it, while
            // connect2 allows five. Icon rows with PathType 1 name a file under the install, and
            // those with 0 give a path to redirect to.
            foreach (string sql in new[]
            {
                "INSERT INTO [tblVirtualDirs] ([Name], [MaxSessions]) VALUES ('connect1', 1), ('connect2', 5)",
                "INSERT INTO [tblWebViews] ([nID], [Name], [ProjectID]) VALUES (1, 'v', 15), (2, 'w', 15)",
                "INSERT INTO [tblReports] ([nID], [ViewID], [Name]) VALUES (7, 1, 'List')",
                "INSERT INTO [tblViewSessions] ([LogonID], [ViewID], [VDName]) VALUES (1, 1, 'connect1')",
                "INSERT INTO [tblIcons] ([ProjectID], [RecordID], [ViewID], [Path], [PathType]) VALUES (15, 5, 0, 'Data/Icons/r5.png', 1), (15, 6, 0, '/icons/r6.png', 0), (15, 0, 1, '/icons/v1.png', 0)"
            })
                Census.Execute(sql);
            asset.Execute("INSERT INTO [tblDts] ([nID], [URL]) VALUES (3, 'https://school.org/connect/logon.asp'), (4, 'portal.org/')");
            asset.Execute("CREATE TABLE [tblColors] ([ID] INTEGER PRIMARY KEY, [Color] TEXT)");
            asset.Execute("INSERT INTO [tblColors] ([Color]) VALUES ('Red'), ('Green')");
            // Field 6100 names tblColors with data source type 2, while 6101 names it with type 0,
            // which the choice tests treat as having no choice table.
            asset.Execute("INSERT INTO [tblFields] ([nID], [Name], [ChoiceTable], [ChoiceTable_DSType]) VALUES (6100, 'Color', 'tblColors', 2), (6101, 'Plain', 'tblColors', 0)");
            // Setting UI_CONTEXT to de-DE is what makes the resource redirect point at the de-DE
            // files.
            new VNDataStore(Path.Combine(Install.Root, "Data", "config.db")).Execute("UPDATE [tblDts] SET [Value] = 'de-DE' WHERE [nID] = @p0", (int)ConfigurationItemManager.Setting.UI_CONTEXT);

            Port = TestInstall.FreePort();
            Script("start " + Port);
            // Redirects are not followed, so a 302 and its Location header reach the tests.
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:" + Port + "/") };
        }

        public string Log
        {
            // Joins every .log file under Logs, so a message is found whichever program wrote it.
            get { return string.Concat(Directory.GetFiles(Path.Combine(Install.Root, "Logs"), "*.log").Select(File.ReadAllText)); }
        }

        public HttpResponseMessage Get(string path)
        {
            return Client.GetAsync(path).Result;
        }

        public string Text(string path)
        {
            return Get(path).Content.ReadAsStringAsync().Result;
        }

        public string Location(string path)
        {
            HttpResponseMessage response = Get(path);
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return response.Headers.Location.OriginalString;
        }

        private static void Script(string args)
        {
            TestInstall.Script("web.sh", args);
        }

        public void Dispose()
        {
            Script("stop " + Port);
            Install.Dispose();
        }
    }

    /// <summary>
    /// The web service's controllers over HTTP, then the rules they rest on.
    /// </summary>
    public class WebTests : IClassFixture<WebSite>
    {
        private readonly WebSite _site;

        public WebTests(WebSite site)
        {
            _site = site;
        }

        [Fact]
        public void MathCalcAddsAndMultipliesCurrencyInTheGivenCulture()
        {
            // In de-DE, 1.234,50 plus 2,25 is 1236,75, written without a group separator. In
            // en-US, 3 times $1.50 gives 4.50, and a value that does not parse gives 0.
            Assert.Equal("1236,75", _site.Text("VNMathCalc/APlusB_Curr?V1=1.234,50&V2=2,25&L=de-DE"));
            Assert.Equal("4.50", _site.Text("VNMathCalc/ATimesB_Curr?Q=3&V=$1.50&L=en-US"));
            Assert.Equal("0", _site.Text("VNMathCalc/ATimesB_Curr?Q=3&V=abc&L=en-US"));
        }

        [Fact]
        public void DTSRecordIDFindsTheResourceByAnyFormOfItsURL()
        {
            Func<string, string, string> post = (qs, value) => _site.Client.PostAsync("VNS/GetDTSRecordID" + qs, new FormUrlEncodedContent(new Dictionary<string, string> { { "value", value }, { "fieldGID", "6000" } })).Result.Content.ReadAsStringAsync().Result;
            Assert.Equal("3", post("?token=tok", "school.org"));
            Assert.Equal("3", post("?token=tok", "http://school.org/any/path"));
            Assert.Equal("4", post("?token=tok", "https://portal.org/x"));
            Assert.Equal("0", post("?token=tok", "elsewhere.org"));
            Assert.Equal("0", post("", "portal.org"));
        }

        [Fact]
        public void ViewUIRedirectsToTheResourcesOfTheUICulture()
        {
            Assert.Equal("/connect/v/localization/de-DE/Resourcesv.de-DE.js", _site.Location("ViewUI/GetResources?view=v"));
            Assert.Equal("", _site.Text("ViewUI/ViewReport?rptID=7&view=v&token=tok"));
            // ViewReport answers with an empty body, and the report ID shows up only in the log.
            Assert.Contains("Report :7", _site.Log);
        }

        [Fact]
        public void DispatcherSendsTheUserToAnExistingOrANewViewSession()
        {
            string host = "http://127.0.0.1:" + _site.Port;
            // alice already has a session on view v in connect1, so she is sent there with the
            // view's ID 1 and project 15.
            Assert.Equal(host + "/connect1/view.asp?view=v&token=tok&ViewID=1&ProjID=15", _site.Location("URLDispatcher/Index?view=v&token=tok"));
            Assert.Equal("connect2", _site.Text("URLDispatcher/GetNextVD?username=alice"));
            // View w has no session yet, so one is opened in connect2, the directory GetNextVD
            // just named, and recorded with ViewID 2.
            Assert.Equal(host + "/connect2/view.asp?view=w&token=tok&ViewID=2&ProjID=15", _site.Location("URLDispatcher/Index?view=w&token=tok"));
            Assert.Equal(2, _site.Census.ExecuteScalar("SELECT [ViewID] FROM [tblViewSessions] WHERE [VDName] = 'connect2'").IfNullL());
            // After that, GetNextVD gives alice an empty answer, while carol, who has no session,
            // still gets connect2.
            Assert.Equal("", _site.Text("URLDispatcher/GetNextVD?username=alice"));
            Assert.Equal("connect2", _site.Text("URLDispatcher/GetNextVD?username=carol"));
        }

        [Fact]
        public void ChoicesListTheChoiceTableOfASignedInUser()
        {
            string rows = "[{\"ID\":1,\"Color\":\"Red\"},{\"ID\":2,\"Color\":\"Green\"}]";
            Assert.Equal("SELECT * FROM [tblColors]", _site.Text("VNChoices/GetSQL?Proj=15&FID=6100&token=tok"));
            Assert.Equal(rows, _site.Text("VNChoices/GetValues?Proj=15&FID=6100&token=tok"));
            Assert.Equal(rows, _site.Text("VNChoices/GetValues?Proj=15&TBL=tblColors&DS=2&token=tok"));
            Assert.Equal("{\"Table\":" + rows + "}", _site.Text("VNChoices/GetValues_Simple?Proj=15&TBL=tblColors&DS=2&token=tok"));
            // With the expired token old the session cannot open, so the answer is empty and the
            // failure is logged.
            Assert.Equal("", _site.Text("VNChoices/GetValues?Proj=15&FID=6100&token=old"));
            Assert.Contains("VNChoicesController.GetValues - Failed to open session", _site.Log);
        }

        [Fact]
        public void IconsComeFromTheImageFilesAndPathsOfTheirRecords()
        {
            Assert.Contains("\"Result\":true", _site.Text("ViewIcon/Preload"));
            Assert.Contains("\"Result\":true", _site.Text("ViewIcon/Update?project=15&id=5"));
            // Record 5's icon has PathType 1, so the file's bytes are served. Record 6's has
            // PathType 0, so the client is redirected to its path.
            Assert.Equal(new byte[] { 137, 80, 78, 71, 1, 2, 3 }, _site.Get("ViewIcon/GetImage?project=15&id=5").Content.ReadAsByteArrayAsync().Result);
            Assert.Equal("/icons/r6.png", _site.Location("ViewIcon/GetImage?project=15&id=6"));
            Assert.Equal("/icons/v1.png", _site.Location("ViewIcon/GetStaticImage?project=15&View=1"));
            // The IDs are sorted before comparing, so the order they arrive in does not matter.
            Assert.Equal(new[] { "5", "6" }, _site.Text("ViewIcon/GetIconRecs?project=15").Split(';').OrderBy(x => x));
            // Record 99 has no icon row, so the redirect falls back to a theme image.
            Assert.Equal("/connect/theme/images/images/sliconrec.png", _site.Location("ViewIcon/GetImageNoCache?project=15&id=99&token=tok"));
        }

        [Fact]
        public void ProcessURLGivesTheSixFormsOfAnAddress()
        {
            string[] forms = { "https://a.org/x/y", "a.org", "a.org/connect", "a.org/connect/logon.asp", "https://a.org/connect", "https://a.org/connect/logon.asp" };
            for (int i = 0; i < 6; i++)
            {
                Assert.Equal(forms[i], _site.Text("VNS/ProcessURL?url=https://a.org/x/y&option=" + i));
                // For the bare a.org, option 0 returns it unchanged and every other option gives
                // the same address as for the full URL.
                Assert.Equal(i == 0 ? "a.org" : forms[i], _site.Text("VNS/ProcessURL?url=a.org&option=" + i));
            }
            // Option 6 is past the last form and ends in a server error.
            Assert.Equal(HttpStatusCode.InternalServerError, _site.Get("VNS/ProcessURL?url=a.org&option=6").StatusCode);
        }

        [Fact]
        public void DispatcherFallsBackToTheLogonPageKeepingTheQueryString()
        {
            // Without a view, the user goes to the logon page with UD=1 and the query string as
            // sent.
            Assert.Equal("/connect/logon.asp?UD=1&token=tok&x=1", _site.Location("URLDispatcher/Index?token=tok&x=1"));
            // A known view without a valid token, whether the token is missing or expired, also
            // adds its ViewID and ProjID. An unknown view adds neither, even with a valid token.
            Assert.Equal("/connect/logon.asp?UD=1&view=v&ViewID=1&ProjID=15", _site.Location("URLDispatcher/Index?view=v"));
            Assert.Equal("/connect/logon.asp?UD=1&view=v&token=old&ViewID=1&ProjID=15", _site.Location("URLDispatcher/Index?view=v&token=old"));
            Assert.Equal("/connect/logon.asp?UD=1&view=nope&token=tok", _site.Location("URLDispatcher/Index?view=nope&token=tok"));
        }

        [Fact]
        public void ChoiceSQLTakesTheFieldsTableElseTheNamedOne()
        {
            // 6101's table has type 0, so the named table with DS=2 is used instead.
            Assert.Equal("SELECT * FROM [tblColors]", _site.Text("VNChoices/GetSQL?Proj=15&FID=6101&TBL=tblColors&DS=2&token=tok"));
            Assert.Equal("", _site.Text("VNChoices/GetSQL?Proj=15&FID=6101&token=tok"));
            // A table name that carries a closing bracket and a second statement gets no SQL, just
            // as a field without a usable table does, and the log notes there is no choice table.
            Assert.Equal("", _site.Text("VNChoices/GetSQL?Proj=15&TBL=tblColors]; DROP TABLE [tblDts&DS=2&token=tok"));
            Assert.Contains("has no choice table", _site.Log);
        }
    }
}
