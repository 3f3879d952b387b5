/*
 * Reads new mail from one mailbox over IMAP using Chilkat. ProcessIncomingEmails calls
 * GetMessages, which runs Initialize (connect, with a StartTls retry), logs in with either the
 * stored password or an OAuth2 access token, selects the Inbox, and searches from a start UID.
 * That start UID comes from GetUIDToProcess, or from GetUIDOfTimestamp when a start timestamp is
 * given. The resulting UIDs go to ChilkatHelper over the same connected _imap, and the emails go
 * to MailboxProcessor. _imap is created by Initialize and shared by every later step, so
 * Initialize must run first, and both public entry points disconnect it in finally. QueryEmails
 * repeats the connect and password login for an explicit UID range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VNDBUtils;
using MqCenCore;
using MqUtilsNET;
using MqRulesNET;

namespace MqMailCheck
{
    class IMAPClient
    {
        MailIntegrationParameters _integrParams = null;                             
        MqMailIntegration _integration = null;
        MqCensusSessionCore _session = null;
        /// <summary>
        /// Null until Initialize runs, and each Initialize call replaces it with a new Imap object.
        /// </summary>
        Chilkat.Imap _imap = null;
        public const int DEFAULT_PORT = 993; //143=regular port non ssl
        public const int UNSECURE_PORT = 143;
        /// <summary>
        /// SASL mechanism name for OAuth 2.0 bearer tokens. It is set as AuthMethod only when an
        /// OAuth2 record exists for the mailbox.
        /// </summary>
        public const string AUTH_METHOD = "XOAUTH2";


        /// <summary>
        /// Folder selected by GetMessages. QueryEmails selects the literal "Inbox" instead.
        /// </summary>
        public readonly string MAILBOX = "Inbox";

        /// <summary>
        /// Reads integration.Project.Session right away, so neither the integration nor its Project
        /// may be null.
        /// </summary>
        public IMAPClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;
            _session = _integration.Project.Session;
        }

        /// <summary>
        /// GetMessages leaves _imap logged in with the Inbox selected, and ChilkatHelper fetches
        /// over that same session. The connection must therefore stay open until MailboxProcessor
        /// has been given the emails.
        /// </summary>
        internal void ProcessIncomingEmails(MailboxProcessor mailboxProcessor)
        {
            try
            {
                List<string> messages = GetMessages();
            
                ChilkatHelper chilkat = new ChilkatHelper(_integration);
                List<MqEMail> emails = chilkat.GetEmailsFromUIDs(messages, false, true, _imap, _integrParams);
                if (emails != null)
                {
                    mailboxProcessor.ProcessEmails(emails, false, true);
                }
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }
            finally
            {
                if (_imap != null)
                {
                    // Runs in finally, so the connection is closed even when fetching or
                    // processing throws.
                    _imap.Disconnect();
                }
            }
        }

        /// <summary>
        /// Returns at most BundleSize UIDs as strings. The list is empty when Initialize fails,
        /// when the start UID is 0, or when an exception is thrown. A failed login or folder select
        /// is only logged, and the search below still runs and logs its own failure.
        /// </summary>
        private List<string> GetMessages()
        {
            List<string> messages = new List<string>();
            int mailboxID = _integration.ConfigurationItemID;
            
            try
            {                
                bool blnSuccess = Initialize(_integration, _integration.Project, _session);              
                if (!blnSuccess)
                {                    
                    MqEventLog.LogError("Error on Initialize:" + _imap.LastErrorText);
                    return messages;
                }
                
                // The OAuth2 record is looked up by the integration's ConfigurationItemID, and
                // whether it exists decides which login path runs.
                var oAuth2 = _session.Projects.Get(VNProject.ProjTemplate.Oauth2).Records.GetRecord(mailboxID, true);
                if (oAuth2 == null)
                {                                              
                    MqEventLog.LogInformation("NO OAUTH For this Account:" + _integration.Name);
                    blnSuccess = _imap.Login(_integration.Mailbox, _integration.Password);
                }
                else
                {
                    // Verbose Chilkat logging is switched on only for the OAuth path.
                    _imap.VerboseLogging = true;
                    MqEventLog.LogInformation("Using OAUTH access token for this Account:" + _integration.Name);                    
                    _imap.AuthMethod = AUTH_METHOD;
                    // With AuthMethod set to XOAUTH2, Chilkat takes the second Login argument as
                    // the access token, not a password.
                    blnSuccess = _imap.Login(_integration.Mailbox, oAuth2.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));
                }

                MqEventLog.LogInformation("Trying to log in to :" + _imap.ConnectedToHost);
                if (!blnSuccess)
                {
                    MqEventLog.LogError("IMAPClient.GetMessages Error from imap:" + _imap.LastErrorText);
                }
                else
                {
                    MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " + _integration.Mailbox + ", now opening Inbox.");
                    blnSuccess = _imap.SelectMailbox(MAILBOX);

                    if (!blnSuccess)
                    {
                        MqEventLog.LogError(_imap.LastErrorText);
                    }
                }

                Chilkat.MessageSet chilkatMessageSet = null;

                // The stored last processed UID plus 1, or, when no UID is stored, the first UID
                // at or after the integration timestamp.
                int uidToFetchFrom = GetUIDToProcess(_integration, _imap);                

                // A TimestampFirstEmailToProcess parameter overrides the stored UID. The search
                // then starts at the first message dated at or after that time, even if a later
                // UID was already processed.
                if (_integrParams.TimestampFirstEmailToProcess != DateTime.MinValue)
                {
                    uidToFetchFrom = GetUIDOfTimestamp(_imap, _integrParams.TimestampFirstEmailToProcess);                    
                }
                // 0: no message is at or after the timestamp, or the lookup failed, so there is
                // nothing to fetch in this pass.
                if (uidToFetchFrom == 0)
                {
                    return messages;
                }

                //Get the emails within the range. Do note that the last message will ALSO be retrieved, so we must skip this one if it has already been processed.
                chilkatMessageSet = _imap.Search("UID " + uidToFetchFrom + ":*", true);                                

                if (!_imap.LastMethodSuccess)
                {
                    // A failure whose LastErrorText contains the unlock confirmation line is not
                    // logged.
                    if (!_imap.LastErrorText.Contains("Component successfully unlocked using purchased unlock code."))
                    {
                        MqEventLog.LogError(_imap.LastErrorText);
                    }
                }
                else if (chilkatMessageSet != null)
                {
                    int totalMessages = chilkatMessageSet.Count;
                    MqEventLog.LogInformation("IMAPClient.GetMessages, Found " + totalMessages + " new emails to process for mailbox " + _integration.Mailbox + " but will process a max of " + _integrParams.BundleSize, MqEventLog.EventLogLevel.Verbose);

                    //There will always be one non-new email in the set because we have to search from last message seen until last message in inbox..
                    //(correction: we increment the lastUID by 1 ). We must exclude it.
                    if (totalMessages > _integrParams.BundleSize)
                    {
                        totalMessages = _integrParams.BundleSize;
                    }
                    for (int i = 0; i < totalMessages; i++)
                    {
                        // Drops the last processed UID. For example, with 120 stored the search
                        // starts at 121, and a returned 120 is skipped. A skipped entry still
                        // counts against the BundleSize cap.
                        if (chilkatMessageSet.GetId(i) != (uidToFetchFrom -1))
                        {
                            messages.Add(chilkatMessageSet.GetId(i).ToString());
                        }
                    }
                }
            }
            catch (Exception x)
            {                
                MqEventLog.LogError(x);
            }
            return messages;
        }
        
        /// <summary>
        /// Returns whether a connect attempt succeeded: the default settings first, then StartTls.
        /// False also when an error is thrown, which is logged.
        /// </summary>
        private bool Initialize(MqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("Starting Initialize");
            bool retVal = false;
            try
            {
                _imap = new Chilkat.Imap();

                //Keep a session log.
                _imap.KeepSessionLog = true;
                // The first attempt uses implicit TLS on the integration's own port.
                _imap.Ssl = true;
                _imap.Port = integration.Port;
                _imap.AutoFix = false;

                _imap.UnlockComponent(MqChilkat.UNLOCK_CODE);
                // PeekMode keeps fetches from setting the Seen flag, so messages stay unread in
                // Debug mode or when the Imap_ToggleRead setting is No.
                if (_integrParams.Debug || session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.Imap_ToggleRead) == YesNo.Values.No)
                {
                    _imap.PeekMode = true;
                }
                else
                {
                    _imap.PeekMode = false;
                }


                int mailboxID = integration.ConfigurationItemID;
                var oAuth2 = session.Projects.Get(VNProject.ProjTemplate.Oauth2).Records.GetRecord(mailboxID, false);
                if(oAuth2 != null)
                {
                    Oauth2 OAuthRecord = new Oauth2(mailboxID, session);
                }

                // IfNullL turns a missing setting into 0, and 0 falls back to 15. Chilkat reads
                // both timeouts in seconds.
                int connectTimeout = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(ConfigurationItemManager.Property.EmailIntegrationConnectTimeout, project));
                if (connectTimeout == 0)
                {
                    connectTimeout = 15;
                }
                _imap.ConnectTimeout = connectTimeout;

                int readTimeout = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(ConfigurationItemManager.Property.EmailIntegrationReadTimeout, project));
                if (readTimeout == 0)
                {
                    readTimeout = 15;
                }
                _imap.ReadTimeout = readTimeout;

                //Global proxy support.
                DtsRecord proxyRecord = session.Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.NotificationConfiguration,
                    (int)ConfigurationItemManager.Setting.SmtpClient_ProxyConfigurations);
                // The Method field is always copied, but the other proxy fields are copied only
                // when Method is non-empty. The stored password is passed through
                // MqCenUtils.Decrypt before use.
                if (proxyRecord != null)
                {
                   var fieldValues = proxyRecord.GetFieldValues(ConfigurationItem.DtsFields.Method.ID, ConfigurationItem.DtsFields.Domain.ID,
                        ConfigurationItem.DtsFields.HostName.ID, ConfigurationItem.DtsFields.Port.ID,
                        ConfigurationItem.DtsFields.Username.ID, ConfigurationItem.DtsFields.Password.ID);
                    _imap.HttpProxyAuthMethod = fieldValues.Get(ConfigurationItem.DtsFields.Method).ValueS;
                    if (!string.IsNullOrEmpty(_imap.HttpProxyAuthMethod))
                    {
                        _imap.HttpProxyDomain = fieldValues.Get(ConfigurationItem.DtsFields.Domain).ValueS;
                        _imap.HttpProxyHostname = fieldValues.Get(ConfigurationItem.DtsFields.HostName).ValueS;
                        _imap.HttpProxyPort = fieldValues.Get(ConfigurationItem.DtsFields.Port).ValueL;
                        _imap.HttpProxyUsername = fieldValues.Get(ConfigurationItem.DtsFields.Username).ValueS;
                        _imap.HttpProxyPassword = MqCenUtils.Decrypt(fieldValues.Get(ConfigurationItem.DtsFields.Password).ValueS);
                    }
                }

                // Connects with the Ssl, Port, timeout, PeekMode and proxy settings above, so all
                // of them must be set before this call.
                retVal = _imap.Connect(integration.Hostname);
                MqEventLog.LogInformation("ImapConnected to :" + integration.Hostname );
                
                //If we fail to connect with the default settings, try again with another on.
                if (!retVal)
                {
                    // The second attempt turns Ssl off and StartTls on, keeping the same port and
                    // hostname. Its result becomes the return value.
                    MqEventLog.LogInformation("Failed connecting, trying with StartTls = true ");
                    _imap.AutoFix = false;
                    _imap.StartTls = true;
                    _imap.Ssl = false;
                    retVal = _imap.Connect(integration.Hostname);
                }

                MqEventLog.LogInformation("IMAPClient.Initialize IMAP is using a Connect timeout of '" + connectTimeout + "' as well as a Read timeout of '" + readTimeout + "'.");
            }
            catch (Exception x)
            {                
                MqEventLog.LogError(x);
            }
            return retVal;
        }

        /// <summary>
        /// Returns the first UID to search from. When a last UID is stored, that is last + 1.
        /// Otherwise it comes from the integration timestamp, and is 0 when no message is at or
        /// after it.
        /// </summary>
        private int GetUIDToProcess(MqMailIntegration integration, Chilkat.Imap imap)
        {
            //last processed email (they are not always consecutive - some emails in the server may not be mail postings)
            int uidToFetchFrom = MqCenUtils.IfNullL(integration.LastProcessedEmailUID);	//this is a string in email table - need to convert to number
            MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, From the integration in the db, the last message UID: " + uidToFetchFrom + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Verbose);
            // A stored value of "120" gives 121 here. No stored value gives 0, which triggers the
            // timestamp lookup.
            if (uidToFetchFrom == 0)
            {
                //only check the last email (use the time stamp) if we have not established a UID for the last email
                MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, No email defined. Since we will start processing emails for the " +
                        "first time, get the message UID of this timestamp (local date): " + integration.TimeStamp.ToLocalTime() + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Verbose);
                uidToFetchFrom = GetUIDOfTimestamp(imap, integration.TimeStamp);
                if (uidToFetchFrom == 0)
                {
                    //0 is not a valid UID: no message to process yet
                    return 0;
                }
                MqEventLog.LogInformation("IMAPClient.GetMessages, We will start processing emails for the first time, the first message UID of this " +
                    "timestamp is: " + uidToFetchFrom + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Verbose);
            }
            else
            {
                //add 1 in order to not pick up the last email that was already processed.
                uidToFetchFrom += 1;
            }
            return uidToFetchFrom;
        }

        /// <summary>
        /// IMAP SINCE matches on date alone, so the search returns every message from that day on.
        /// Each header is then fetched in set order, and the first message whose time is at or
        /// after emailTimestamp wins. For example, with a 14:30 timestamp and messages at 09:00 and
        /// 15:00 that day, the 15:00 message's UID is returned. The result is 0 when nothing
        /// matches, the search fails, or an exception is thrown.
        /// </summary>
        private int GetUIDOfTimestamp(Chilkat.Imap imap, DateTime emailTimestamp)
        {
            uint foundMessageUID = 0;
            try
            {
                Chilkat.MessageSet chilkatEmailMessageSet = null;
                // The IMAP date form needs English month abbreviations, so the date is formatted
                // with the invariant culture regardless of the machine's locale.
                chilkatEmailMessageSet = imap.Search("SINCE \"" + emailTimestamp.ToLocalTime().ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture) + "\"", true);

                if (imap.LastMethodSuccess)
                {
                    if (chilkatEmailMessageSet != null && chilkatEmailMessageSet.Count > 0)
                    {
                        for (int i = 0; i < chilkatEmailMessageSet.Count; i++)
                        {
                            uint currentMessageUid = chilkatEmailMessageSet.GetId(i);

                            // One header round trip per candidate, until the first match.
                            Chilkat.Email currentHeader = imap.FetchSingleHeader(currentMessageUid, true);

                            DateTime currentMessageTimestamp = currentHeader.EmailDate;
                            Chilkat.CkDateTime currentDate = currentHeader.GetDt();
                            // If GetDt did not succeed, the EmailDate value read above is used for
                            // the comparison.
                            if (currentHeader.LastMethodSuccess)
                            {
                                //current messate timestamp will have hours from now local time (because SINCE flag above did only force dates, not hours, when simulating the search)
                                currentMessageTimestamp = currentDate.GetAsDateTime(false);
                            }
                            if (currentMessageTimestamp >= emailTimestamp)
                            {
                                //this is the timestamp we are looking for: we will stop the loop
                                foundMessageUID = currentMessageUid;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogError(imap.LastErrorText);
                }
            }
            catch (System.Exception x)
            {
                MqEventLog.LogError(x);
            }
            return (int)foundMessageUID;
        }

        /// <summary>
        /// Logs in with the stored password only, with no OAuth path. It searches UIDs from fromUID
        /// to toUID, where "*" means the highest UID, fetches each message and loads it into an
        /// MqEMail. It returns the UIDs whose fetch produced a message, whether or not Load
        /// succeeded. A non-numeric fromUID makes int.Parse throw, which is logged, and the list
        /// comes back empty.
        /// </summary>
        public List<string> QueryEmails(string fromUID, string toUID)
        {
            List<string> messages = new List<string>();

            try
            {
                bool blnSuccess = Initialize(_integration, _integration.Project, _session);
                if (!blnSuccess)
                {
                    MqEventLog.LogError(_imap.LastErrorText);
                    return messages;
                }

                //Login and select Inbox.
                blnSuccess = _imap.Login(_integration.Mailbox, _integration.Password);
                if (!blnSuccess)
                {
                    MqEventLog.LogError(_imap.LastErrorText);
                }
                else
                {
                    MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " + _integration.Mailbox + ", now opening Inbox.");
                    blnSuccess = _imap.SelectMailbox("Inbox");

                    if (!blnSuccess)
                    {
                        MqEventLog.LogError(_imap.LastErrorText);
                    }
                    else
                    {
                        Chilkat.MessageSet chilkatMessageSet = null;
                        int fromUIDNbr = int.Parse(fromUID);
                        MqEventLog.LogInformation("Searching for emails from UID " + fromUIDNbr + " to " + toUID);

                        uint toUIDNbr = 0;
                        // For example, "100" to "*" searches "UID 100:*", and "100" to "150"
                        // searches "UID 100:150". If toUID is neither "*" nor a uint, no search
                        // runs and the set stays null. LastMethodSuccess then still reflects the
                        // successful select, so control reaches the null-set branch below.
                        if (toUID == "*" || uint.TryParse(toUID, out toUIDNbr))
                        {
                            chilkatMessageSet = _imap.Search("UID " + fromUIDNbr + ":" + (toUID == "*" ? toUID : toUIDNbr.ToString()), true);
                        }

                        if (!_imap.LastMethodSuccess)
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                        else if (chilkatMessageSet != null)
                        {
                            int totalMessages = chilkatMessageSet.Count;
                            MqEventLog.LogInformation("IMAPClient.GetMessages, Found " + totalMessages + " emails in the range for the mailbox " + _integration.Mailbox, MqEventLog.EventLogLevel.Verbose);

                            //There will always be one non-new email in the set because we have to search from last message seen until last message in inbox..
                            //(correction: we increment the lastUID by 1 ). We must exclude it.
                            for (int i = 0; i < totalMessages; i++)
                            {                                
                                uint uidOfEmail = chilkatMessageSet.GetId(i);
                                //Fetch an email from its UID.
                                Chilkat.Email chilkatEmail = null;
                                chilkatEmail = _imap.FetchSingle(uidOfEmail, true);
                                if (!_imap.LastMethodSuccess)
                                {
                                    MqEventLog.LogError(_imap.LastErrorText);
                                }

                                // The UID is added whenever a message was fetched. Load's return
                                // value is not checked.
                                if (chilkatEmail != null)
                                {
                                    MqEMail MqEmailMessage = new MqEMail();
                                    MqEmailMessage.Load(chilkatEmail, _integration.Project, _imap != null, _integrParams.UseTidyDLL);
                                    messages.Add(chilkatMessageSet.GetId(i).ToString());
                                }
                            }
                        }
                        else
                        {
                            MqEventLog.LogInformation("IMAPClient.GetMessages, The email message returned from the email server is null. Cannot process these emails. ", MqEventLog.EventLogLevel.Verbose);
                        }
                    }
                }

            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }
            finally
            {
                //Disconnect.
                if (_imap != null)
                {
                    // Runs in finally, so the connection is closed after both success and failure.
                    _imap.Disconnect();
                }
            }
            return messages;
        }

        
    }
}
