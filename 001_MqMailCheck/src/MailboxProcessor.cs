using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using VNDBUtils;

namespace MqMailCheck
{
    /// <summary>
    /// Reads one mailbox and posts its new messages as records of the integration's project.
    /// </summary>
    public class MailboxProcessor
    {
        /// <summary>
        /// The fields of posted mail in an email-posting project (IDs 5000-5099).
        /// </summary>
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Subject = new DeclaredDtsField(5000, "Subject");
            public static readonly DeclaredDtsField Sender = new DeclaredDtsField(5001, "Sender");
            public static readonly DeclaredDtsField Body = new DeclaredDtsField(5002, "Body");
            public static readonly DeclaredDtsField Received = new DeclaredDtsField(5003, "Received");
            public static readonly DeclaredDtsField Attachments = new DeclaredDtsField(5004, "Attachments");
            public static readonly DeclaredDtsField Email_UID = new DeclaredDtsField(5005, "Email_UID");
            public static readonly DeclaredDtsField Mailbox = new DeclaredDtsField(5006, "Mailbox");
        }

        private readonly MqMailIntegration _integration;
        private readonly VNProject _project;
        private readonly MailIntegrationParameters _integrParams;

        public MailboxProcessor(MqMailIntegration integration, VNProject project, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _project = project;
            _integrParams = integrParams;
        }

        public void ProcessIncoming()
        {
            new IMAPClient(_integration, _integrParams).ProcessIncomingEmails(this);
        }

        /// <summary>
        /// The UIDs in fromUID:toUID whose messages were loaded.
        /// </summary>
        public List<string> QueryEmails(string fromUID, string toUID)
        {
            return new IMAPClient(_integration, _integrParams).QueryEmails(fromUID, toUID);
        }

        /// <summary>
        /// Posts the messages in the order given, each with its attachments, and stores the highest
        /// UID posted after each one. A post that fails ends the run, so that message and the ones
        /// after it are taken again next pass. The two flags are not read here.
        /// </summary>
        public void ProcessEmails(List<MqEMail> emails, bool enableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
            VNDataStore store = _project.DataStore(VNDataStore.DataStoreType.main);
            foreach (MqEMail email in emails)
            {
                try
                {
                    FieldValueCollection values = new FieldValueCollection(_project);
                    values.Add(DtsFields.Subject, email.Subject, "");
                    values.Add(DtsFields.Sender, email.Sender, "");
                    values.Add(DtsFields.Body, email.Body, "");
                    values.Add(DtsFields.Received, email.Received, "");
                    values.Add(DtsFields.Attachments, string.Join("; ", email.Attachments.Select(Path.GetFileName)), "");
                    values.Add(DtsFields.Email_UID, email.UID, "");
                    values.Add(DtsFields.Mailbox, _integration.EMailAddress, "");
                    int recordID = _project.Records.Add(values);
                    foreach (string file in email.Attachments)
                    {
                        store.Execute("INSERT INTO [tblAttachments] ([RecordID], [FileName], [Content]) VALUES (@p0, @p1, @p2)", recordID, Path.GetFileName(file), File.ReadAllBytes(file));
                    }
                    if (MqCenUtils.IfNullL(email.UID) > MqCenUtils.IfNullL(_integration.LastProcessedEmailUID))
                    {
                        _integration.SetLastProcessedEmailUID(email.UID);
                    }
                    MqEventLog.LogInformation("MailboxProcessor.ProcessEmails, message " + email.UID + " of mailbox " + _integration.Mailbox + " is posted as record " + recordID + " of project " + _project.Name);
                }
                catch (Exception x)
                {
                    MqEventLog.LogError(x);
                    break;
                }
            }
        }
    }
}
