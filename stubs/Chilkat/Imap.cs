// Stands in for Chilkat.Imap of the commercial Chilkat .NET component, over MailKit's ImapClient.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Proxy;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    /// <summary>
    /// IMAP client. Timeouts are in seconds. Server certificates are accepted as they are. Every
    /// call that talks to the server fails with a not-unlocked LastErrorText until unlocked.
    /// </summary>
    public class Imap
    {
        private ImapClient _client;
        private ImapFolder _folder;
        private MemoryStream _log;
        private string _host = "";

        public bool KeepSessionLog { get; set; }
        public bool Ssl { get; set; }
        public int Port { get; set; } = 143;
        /// <summary>
        /// This stub never reads AutoFix; in Chilkat, when true, it sets Ssl and StartTls from Port
        /// at connect time, so port 993 turns Ssl on.
        /// </summary>
        public bool AutoFix { get; set; } = true;
        public bool StartTls { get; set; }
        public bool PeekMode { get; set; }
        /// <summary>
        /// Never read here; in Chilkat it makes LastErrorText more verbose.
        /// </summary>
        public bool VerboseLogging { get; set; }
        public int ConnectTimeout { get; set; } = 30;
        public int ReadTimeout { get; set; } = 30;
        public string AuthMethod { get; set; } = "LOGIN";
        /// <summary>
        /// Never read here; Chilkat uses it to choose the proxy authentication scheme, such as
        /// NTLM.
        /// </summary>
        public string HttpProxyAuthMethod { get; set; } = "";
        public string HttpProxyDomain { get; set; } = "";
        public string HttpProxyHostname { get; set; } = "";
        public int HttpProxyPort { get; set; }
        public string HttpProxyUsername { get; set; } = "";
        public string HttpProxyPassword { get; set; } = "";
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";
        public string ConnectedToHost => _client != null && _client.IsConnected ? _host : "";
        /// <summary>The raw exchange with the server, logins included.</summary>
        public string SessionLog => _log == null ? "" : Encoding.UTF8.GetString(_log.ToArray());

        /// <summary>Refuses every code: no licence can be validated here.</summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastErrorText = Licence.BadCode;
            return LastMethodSuccess = false;
        }

        /// <summary>Implicit TLS when Ssl, else plain with STARTTLS when StartTls; through the HTTP proxy when HttpProxyHostname is set.</summary>
        public bool Connect(string hostname) => Run(nameof(Connect), () =>
        {
            Close();
            _log = KeepSessionLog ? new MemoryStream() : null;
            _client = _log == null ? new ImapClient() : new ImapClient(new ProtocolLogger(_log, true) { RedactSecrets = false });
            _client.ServerCertificateValidationCallback = (s, c, h, e) => true;
            _client.CheckCertificateRevocation = false;
            if (!string.IsNullOrEmpty(HttpProxyHostname))
            {
                _client.ProxyClient = string.IsNullOrEmpty(HttpProxyUsername) ? new HttpProxyClient(HttpProxyHostname, HttpProxyPort)
                    : new HttpProxyClient(HttpProxyHostname, HttpProxyPort, new NetworkCredential(HttpProxyUsername, HttpProxyPassword, HttpProxyDomain));
            }
            _client.Timeout = Ms(ConnectTimeout);
            _client.Connect(hostname, Port, Ssl ? SecureSocketOptions.SslOnConnect : StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
            _client.Timeout = Ms(ReadTimeout);
            _host = hostname;
            return true;
        }, false);

        /// <summary>With AuthMethod XOAUTH2 the password is an OAuth2 access token.</summary>
        public bool Login(string login, string password) => Run(nameof(Login), () =>
        {
            // Any other AuthMethod lets MailKit choose how to authenticate from what the server
            // offers, so a named method such as PLAIN or CRAM-MD5 is not enforced as it is in
            // Chilkat.
            if (string.Equals(AuthMethod, "XOAUTH2", StringComparison.OrdinalIgnoreCase))
            {
                Client.Authenticate(new SaslMechanismOAuth2(login, password));
            }
            else
            {
                Client.Authenticate(login, password);
            }
            return true;
        }, false);

        /// <summary>Opens the mailbox read-write, as IMAP SELECT does.</summary>
        public bool SelectMailbox(string mailbox) => Run(nameof(SelectMailbox), () =>
        {
            _folder = (ImapFolder)(string.Equals(mailbox, "INBOX", StringComparison.OrdinalIgnoreCase) ? Client.Inbox : Client.GetFolder(mailbox));
            _folder.Open(FolderAccess.ReadWrite);
            return true;
        }, false);

        /// <summary>Sends the criteria to the server unchanged. Returns UIDs when bUid, else sequence numbers.</summary>
        public MessageSet Search(string criteria, bool bUid) => Run(nameof(Search), () =>
        {
            var uids = Folder.Search(criteria).UniqueIds;
            return new MessageSet(bUid ? uids.Select(u => u.Id).ToList()
                : Folder.Fetch(uids, new FetchRequest(MessageSummaryItems.UniqueId)).Select(m => (uint)m.Index + 1).ToList());
        }, null);

        public Email FetchSingleHeader(uint msgId, bool bUid) => Run(nameof(FetchSingleHeader), () =>
        {
            UniqueId uid = Uid(msgId, bUid);
            return new Email(new MimeMessage(Folder.GetHeaders(uid)), uid.Id.ToString());
        }, null);

        /// <summary>Fetches the whole message. Unless PeekMode, the message is then marked \Seen.</summary>
        public Email FetchSingle(uint msgId, bool bUid) => Run(nameof(FetchSingle), () =>
        {
            UniqueId uid = Uid(msgId, bUid);
            var email = new Email(Folder.GetMessage(uid), uid.Id.ToString());
            if (!PeekMode)
            {
                Folder.AddFlags(uid, MessageFlags.Seen, true);
            }
            return email;
        }, null);

        public bool Disconnect()
        {
            try
            {
                if (_client != null && _client.IsConnected)
                {
                    _client.Disconnect(true);
                }
                return LastMethodSuccess = true;
            }
            catch (Exception ex)
            {
                LastErrorText = "Disconnect: " + ex.Message;
                return LastMethodSuccess = false;
            }
            finally
            {
                Close();
            }
        }

        private ImapClient Client => _client != null && _client.IsConnected ? _client : throw new InvalidOperationException("Not connected to an IMAP server.");
        private ImapFolder Folder => _folder != null && _folder.IsOpen ? _folder : throw new InvalidOperationException("No mailbox is selected.");
        private static int Ms(int seconds) => seconds > 0 ? seconds * 1000 : System.Threading.Timeout.Infinite;

        private UniqueId Uid(uint msgId, bool bUid) => bUid ? new UniqueId(msgId)
            : Folder.Fetch(new[] { (int)msgId - 1 }, new FetchRequest(MessageSummaryItems.UniqueId)).Single().UniqueId;

        private void Close()
        {
            _client?.Dispose();
            _client = null;
            _folder = null;
        }

        /// <summary>Licence check, then the call; an exception becomes LastErrorText.</summary>
        private T Run<T>(string method, Func<T> call, T failed)
        {
            LastErrorText = "";
            LastMethodSuccess = false;
            if (!Licence.TestUnlocked)
            {
                LastErrorText = method + ": " + Licence.NotUnlocked;
                return failed;
            }
            try
            {
                T result = call();
                LastMethodSuccess = true;
                return result;
            }
            catch (Exception ex)
            {
                // Only the method name and the exception message are kept; Chilkat's LastErrorText
                // holds a detailed log of the call.
                LastErrorText = method + ": " + ex.Message;
                return failed;
            }
        }
    }
}
