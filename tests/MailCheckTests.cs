/*
 * Runs the mail pass and the UID range query against a real IMAP server started per test in a
 * temporary directory with four test mailboxes. The constructor writes the server's user file,
 * starts the server on a free port, opens a test install and unlocks the licence flag; Dispose
 * undoes these in reverse order. Each test seeds messages through MailKit, adds mail integration
 * records to the Configurations project, runs the monitor, then checks rows posted to project 30,
 * the stored last UID, the event log and the IMAP Seen flags.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using MqCenCore;
using MqMailCheck;
using MqRulesNET;
using MqUtilsNET;
using VNDBUtils;
using Xunit;
using F = MqCenCore.ConfigurationItem.DtsFields;

namespace Tests
{
    /// <summary>
    /// The mail pass and the range query of 001, against a private dovecot holding the test's own
    /// mailboxes (users alice, bob, carol and dave, password pw). The Chilkat stand-in is unlocked except
    /// where the licence check is the subject.
    /// </summary>
    public sealed class MailCheckTests : IDisposable
    {
        /// <summary>
        /// Project that receives posted mail and owns the integrations by default; the temp-folder
        /// check and every Store and Posted query use it.
        /// </summary>
        private const int MailProject = 30;
        private readonly TestInstall _install = new TestInstall();
        /// <summary>
        /// A fresh directory per test instance, so each test gets an empty server and no mailboxes
        /// are shared between tests.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vn-imap-" + Guid.NewGuid().ToString("N"));
        private readonly int _port;
        private readonly MqCensusSessionCore _session;

        public MailCheckTests()
        {
            _port = TestInstall.FreePort();
            Directory.CreateDirectory(_dir);
            // One user-file line per test user, each with the password pw in the server's plain
            // scheme, which Imap and the Password field of Integration both rely on.
            File.WriteAllText(Path.Combine(_dir, "users"), string.Concat(new[] { "alice", "bob", "carol", "dave" }.Select(u => u + ":{PLAIN}pw::::::\n")));
            Dovecot("start " + _dir + " " + _port);
            _session = _install.Open();
            // Set after Open, so the install is opened with the flag in whatever state the
            // previous test's Dispose left it, which is false.
            Chilkat.Licence.TestUnlocked = true;
        }

        public void Dispose()
        {
            // Reset first so a test that fails later in Dispose still leaves the static licence
            // flag locked for the next test.
            Chilkat.Licence.TestUnlocked = false;
            Dovecot("stop " + _dir);
            Directory.Delete(_dir, true);
            _install.Dispose();
        }

        /// <summary>
        /// Parent thread that always reports running; only the Start-based tests attach it.
        /// </summary>
        private sealed class Host : IMqServiceThread
        {
            public bool Running => true;
        }

        [Fact]
        public void MailPassPostsEachEnabledMailboxAndTheNextPassOnlyNewerMail()
        {
            Append("alice", "a1", attachment: "note.txt");
            Append("alice", "a2");
            Append("bob", "b1");
            Append("carol", "c1");
            int alice = Integration("alice");
            Integration("bob");
            Integration("carol", enabled: false);
            IncomingMailMonitor monitor = new IncomingMailMonitor { ParentThread = new Host() };
            monitor.Start();

            // Carol's disabled integration yields nothing, and rows follow IMAP order within a
            // mailbox, then mailbox order.
            Assert.Equal(new[] { "a1 alice@mail.test", "a2 alice@mail.test", "b1 bob@mail.test" }, Posted());
            DataRow first = Store().ExecuteQuery("SELECT * FROM [tblDts] ORDER BY [nID]").Tables[0].Rows[0];
            // The sender is stored with its display name quoted, as built by Append's From
            // address.
            Assert.Equal("\"Sender\" <sender@mail.test>", first["Sender"]);
            Assert.Equal("Text of a1", ((string)first["Body"]).Trim());
            Assert.Equal("note.txt", first["Attachments"]);
            Assert.Equal("content of note.txt", System.Text.Encoding.UTF8.GetString((byte[])Store().ExecuteScalar("SELECT [Content] FROM [tblAttachments] WHERE [RecordID] = @p0", first["nID"])));
            // The attachment is staged under Temp for the project and must be gone once its bytes
            // are in tblAttachments.
            Assert.False(Directory.Exists(Path.Combine(_install.Root, "Temp", MailProject.ToString())));
            // Alice's two messages get UIDs 1 and 2, so the highest processed UID is stored as the
            // string "2".
            Assert.Equal("2", Uid(alice));
            Assert.Contains("Integration for email carol@mail.test is not enabled", Log());
            Assert.All(Seen("alice"), Assert.True);
            // The SASL PLAIN payload, authzid NUL user NUL password in base64, must not reach the
            // log, so credentials never appear there even encoded.
            Assert.DoesNotContain(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("\0alice\0pw")), Log());

            // Second pass on the same monitor: only a3, UID 3, is newer than the stored 2, so a1
            // and a2 are not posted again.
            Append("alice", "a3");
            monitor.Start();
            Assert.Equal(new[] { "a1 alice@mail.test", "a2 alice@mail.test", "b1 bob@mail.test", "a3 alice@mail.test" }, Posted());
            Assert.Equal("3", Uid(alice));
        }

        [Fact]
        public void MailPassTakesAtMostBundleSizeFromOnlyTheNamedMailbox()
        {
            Append("alice", "a1");
            Append("alice", "a2");
            Append("alice", "a3");
            Append("bob", "b1");
            int alice = Integration("alice");
            Integration("bob");
            // Three messages wait in alice's mailbox; a bundle of 2 stops after UIDs 1 and 2, and
            // bob's mailbox is skipped by name.
            Pass(new MailIntegrationParameters { BundleSize = 2, OnlyProcessMailbox = "alice@mail.test" });
            Assert.Equal(new[] { "a1 alice@mail.test", "a2 alice@mail.test" }, Posted());
            Assert.Equal("2", Uid(alice));
        }

        [Fact]
        public void DebugPassLeavesMessagesUnread()
        {
            Append("alice", "a1");
            Integration("alice");
            // Debug mode still posts the row but must not set the Seen flag on the server.
            Pass(new MailIntegrationParameters { Debug = true });
            Assert.Equal(new[] { "a1 alice@mail.test" }, Posted());
            Assert.All(Seen("alice"), Assert.False);
        }

        [Fact]
        public void RangeQueryReturnsTheUidsOfTheRange()
        {
            for (int i = 1; i <= 4; i++)
                Append("alice", "a" + i);
            Integration("alice");
            MailIntegrationParameters p = new MailIntegrationParameters { OnlyProcessMailbox = "alice@mail.test" };
            // The monitor-level query only logs; the count of 2 comes from UIDs 2 and 3 of the
            // four messages.
            new IncomingMailMonitor().QueryEmails(_session.Projects.Get(MailProject), p, "2", "3");
            Assert.Contains("Found 2 emails in the range for the mailbox alice", Log());

            MqMailIntegration integration = new MqMailIntegrationManager(_session, _session.Projects.Get(MailProject)).GetMailIntegration("alice@mail.test");
            MailboxProcessor processor = new MailboxProcessor(integration, integration.Project, p);
            Assert.Equal(new[] { "2", "3" }, processor.QueryEmails("2", "3"));
            // An upper bound of * reaches the highest UID, so 3 to * gives 3 and 4.
            Assert.Equal(new[] { "3", "4" }, processor.QueryEmails("3", "*"));
            // A non-numeric upper bound yields no UIDs and logs a null-message error rather than
            // throwing.
            Assert.Empty(processor.QueryEmails("1", "x"));
            Assert.Contains("The email message returned from the email server is null", Log());
            Assert.Empty(Posted());
        }

        [Fact]
        public void WithoutUnlockTheConnectIsRefusedAndNothingIsPostedOrLost()
        {
            Append("alice", "a1");
            int alice = Integration("alice");
            // Relocked after the constructor unlocked it, so both the pass and the query fail at
            // Connect.
            Chilkat.Licence.TestUnlocked = false;
            new IncomingMailMonitor().Start();
            new IncomingMailMonitor().QueryEmails(_session.Projects.Get(MailProject), new MailIntegrationParameters { OnlyProcessMailbox = "alice@mail.test" }, "1", "*");
            string log = Log();
            Assert.Contains("Failed connecting, trying with StartTls = true", log);
            Assert.Contains("Error on Initialize:Connect: The component is not unlocked", log);
            // No login attempt is made, and the stored UID stays empty and messages stay unread,
            // so the mail is still there for a later pass.
            Assert.DoesNotContain("Login:", log);
            Assert.Empty(Posted());
            Assert.Equal("", Uid(alice));
            Assert.All(Seen("alice"), Assert.False);
        }

        [Fact]
        public void MailPassConnectsThroughTheProxyOfRecord207()
        {
            Append("alice", "a1");
            Integration("alice");
            VNProject settings = _session.Projects.Get(VNProject.ProjTemplate.Settings);
            FieldValueCollection proxy = new FieldValueCollection(settings);
            proxy.Add(F.Method, "Basic", "");
            proxy.Add(F.HostName, "127.0.0.1", "");
            // A fresh free port that nothing listens on, so a pass that really goes through this
            // proxy cannot connect.
            proxy.Add(F.Port, TestInstall.FreePort(), "");
            settings.Records.Update(new[] { (int)ConfigurationItemManager.Setting.SmtpClient_ProxyConfigurations }, proxy);
            Pass(new MailIntegrationParameters());
            // Only the error prefix is checked, since the socket error text after it depends on
            // the platform.
            Assert.Contains("Error on Initialize:Connect: ", Log());
            Assert.Empty(Posted());
        }

        [Fact]
        public void FirstUidIsAfterTheStoredOneElseTheFirstAtTheTimestampInAnyCulture()
        {
            foreach (string user in new[] { "alice", "bob", "carol" })
            {
                Append(user, user[0] + "1");
                Append(user, user[0] + "2");
            }
            // The internal date of d1 is 2001, before dave's 2010 timestamp, so only d2 qualifies.
            Append("dave", "d1", new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero));
            Append("dave", "d2");
            // A stored last UID of 1 means the pass starts after it, so alice posts only a2.
            Integration("alice", lastUid: "1");
            int bob = Integration("bob", stamp: new DateTime(2100, 1, 1));
            int carol = Integration("carol", lastUid: "2");
            Integration("dave", stamp: new DateTime(2010, 1, 1));
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            // French formatting changes date and number text; the pass must still build its
            // timestamp search correctly.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            try
            {
                Pass(new MailIntegrationParameters());
            }
            finally
            {
                // Restored in finally so a failing pass cannot leak the culture into other tests
                // on this thread.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
            // carol's search 3:* is answered with her last message, UID 2, which is already processed;
            // bob has no message at or after his timestamp.
            Assert.Equal(new[] { "a2 alice@mail.test", "d2 dave@mail.test" }, Posted());
            // With nothing found, bob's stored UID keeps its empty default.
            Assert.Equal("", Uid(bob));
            Assert.Equal("2", Uid(carol));
        }

        [Fact]
        public void OnlyTheProjectsEnabledMailIntegrationsWithTheExactAddressRun()
        {
            Integration("alice");
            Integration("bob", project: 31);
            // Created as a mail integration, then retyped to Oauth2 below, so only its type
            // excludes it.
            int other = Integration("carol");
            FieldValueCollection values = new FieldValueCollection(Config());
            values.Add(F.Item_Type, (int)ConfigurationItemManager.ConfigurationItemType.Oauth2, "");
            Config().Records.Update(new[] { other }, values);
            VNProject project = _session.Projects.Get(MailProject);
            MqMailIntegrationCollection integrations = new MqMailIntegrationManager(_session, project).GetMailIntegrations();
            Assert.Equal(1, integrations.Keys.Length);
            Assert.Equal("alice@mail.test", ((MqMailIntegration)integrations.GetItem((int)integrations.Keys.GetValue(0))).EMailAddress);

            // The address differs from the record only in case; no mailbox is started, so the
            // match is exact.
            new IncomingMailMonitor().ProcessIntegrationsForProject(project, _session, new MailIntegrationParameters { OnlyProcessMailbox = "Alice@mail.test" });
            Assert.DoesNotContain("now at:mailbox starting", Log());
        }

        private void Pass(MailIntegrationParameters p)
        {
            new IncomingMailMonitor().ProcessIntegrationsForProject(_session.Projects.Get(MailProject), _session, p);
        }

        private VNProject Config() => _session.Projects.Get(VNProject.ProjTemplate.Configurations);

        private VNDataStore Store() => _session.Projects.Get(MailProject).DataStore(VNDataStore.DataStoreType.main);

        /// <summary>
        /// An absent log file reads as empty, so DoesNotContain checks pass before anything is
        /// logged.
        /// </summary>
        private string Log() => File.Exists(MqEventLog.LogFile) ? File.ReadAllText(MqEventLog.LogFile) : "";

        private string Uid(int integration) => Config().Records.GetRecord(integration, false).GetFieldValueS(F.LastProcessedEmailUID);

        /// <summary>
        /// Each row becomes "Subject Mailbox" in insertion order, which the tests compare against
        /// exact sequences.
        /// </summary>
        private List<string> Posted() => Store().ExecuteQuery("SELECT [Subject], [Mailbox] FROM [tblDts] ORDER BY [nID]").Tables[0].Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1]).ToList();

        /// <summary>
        /// Defaults give an enabled integration with no stored UID and a timestamp of 2000-01-01,
        /// before every message Append dates now, so a new mailbox is read from its first message.
        /// </summary>
        private int Integration(string user, bool enabled = true, string lastUid = "", DateTime? stamp = null, int project = MailProject)
        {
            FieldValueCollection values = new FieldValueCollection(Config());
            values.Add(F.Name, user + " mail", "");
            values.Add(F.Item_Type, (int)ConfigurationItemManager.ConfigurationItemType.MailIntegration, "");
            values.Add(F.EMailAddress, user + "@mail.test", "");
            values.Add(F.Mailbox, user, "");
            values.Add(F.Password, "pw", "");
            values.Add(F.HostName, "127.0.0.1", "");
            values.Add(F.Port, _port, "");
            values.Add(F.Enabled, enabled ? 1 : 0, "");
            values.Add(F.Project, project, "");
            values.Add(F.LastProcessedEmailUID, lastUid, "");
            values.Add(F.TimeStamp, stamp ?? new DateTime(2000, 1, 1), "");
            // Returns the new record ID, which Uid and Records.Update use later.
            return Config().Records.Add(values);
        }

        private ImapClient Imap(string user)
        {
            // Accepts any server certificate, since the test server's certificate is not issued
            // for 127.0.0.1.
            ImapClient client = new ImapClient { ServerCertificateValidationCallback = (s, c, h, e) => true };
            client.Connect("127.0.0.1", _port, SecureSocketOptions.SslOnConnect);
            client.Authenticate(user, "pw");
            client.Inbox.Open(FolderAccess.ReadWrite);
            return client;
        }

        private void Append(string user, string subject, DateTimeOffset? date = null, string attachment = null)
        {
            BodyBuilder body = new BodyBuilder { TextBody = "Text of " + subject };
            if (attachment != null)
                body.Attachments.Add(attachment, System.Text.Encoding.UTF8.GetBytes("content of " + attachment));
            MimeMessage message = new MimeMessage { Subject = subject, Date = date ?? DateTimeOffset.Now, Body = body.ToMessageBody() };
            message.From.Add(new MailboxAddress("Sender", "sender@mail.test"));
            message.To.Add(new MailboxAddress(user, user + "@mail.test"));
            using (ImapClient client = Imap(user))
                client.Inbox.Append(message, MessageFlags.None, message.Date);
        }

        private IEnumerable<bool> Seen(string user)
        {
            using (ImapClient client = Imap(user))
                return client.Inbox.Fetch(0, -1, MessageSummaryItems.Flags).Select(m => m.Flags.Value.HasFlag(MessageFlags.Seen)).ToList();
        }

        private static void Dovecot(string args)
        {
            TestInstall.Script("dovecot.sh", args);
        }
    }
}
