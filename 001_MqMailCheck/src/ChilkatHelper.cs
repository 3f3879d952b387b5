/*
 * Turns a list of message UIDs into loaded MqEMail objects. GetEmailsFromUIDs first creates a new
 * Chilkat MailMan, then for each UID calls GetEmail. GetEmail uses FetchAEmail to get the raw
 * Chilkat.Email and loads it into an MqEMail. FetchAEmail reads from the caller's Imap session
 * when one is passed, and otherwise from that MailMan. Errors are logged rather than thrown, and a
 * UID that yields no message is left out of the result.
 */
using System.Collections.Generic;
using Chilkat;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using VNDBUtils;

namespace MqMailCheck
{
	class ChilkatHelper
	{        
        #region Properties
        /// <summary>
        /// Set by InitializeChilkatManager at the start of each GetEmailsFromUIDs call, and read by
        /// FetchAEmail only when no Imap object is given.
        /// </summary>
        private MailMan _chilkatMailManager = null;
        private MqMailIntegration _mailIntegration;
        #endregion Properties

        #region Constructor
        public ChilkatHelper(MqMailIntegration mailIntegration)
		{            
            _mailIntegration = mailIntegration;
        }
        #endregion Constructor

        /// <summary>
        /// Returns the emails in UID-list order, and an empty list when messageUIDList is null. An
        /// exception stops the loop but keeps the emails gathered so far: if the third UID throws,
        /// the first two are still returned.
        /// </summary>
        public List<MqEMail> GetEmailsFromUIDs(List<string> messageUIDList, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed, Chilkat.Imap imap, MailIntegrationParameters integrParams)
        {
            List<MqEMail> emailList = new List<MqEMail>();

            try
            {
                if (messageUIDList != null)
                {
                    // Create a new Chilkat Mailman when neccessary.
                    InitializeChilkatManager();

                    // 1-based and used only for the log line, for example "Processing message 1 of
                    // 3 with UID: 120".
                    int i = 1;
                    foreach (string messageUID in messageUIDList)
                    {
                        // Log information about the message.
                        MqEventLog.LogInformation("Processing message " + i + " of " + messageUIDList.Count + " with UID: " + messageUID);

                        // Get the message from the email.
                        MqEMail email = GetEmail(messageUID, imap, integrParams);
                        if (email != null)
                        {
                            emailList.Add(email);
                        }
                        i++;
                    }                    
                }
            }
            catch (System.Exception x)
            {
                MqEventLog.LogError(x);
            }

            return emailList;
        }

        /// <summary>
        /// Returns null when the fetch gives no message or throws. When Load returns false, the
        /// MqEMail created here is still returned after the warning.
        /// </summary>
        private MqEMail GetEmail(string messageUID, Chilkat.Imap imap, MailIntegrationParameters integrParams)
        {
            MqEMail MqEmailMessage = null;

            try
            {
                // Fetch the email with the UID.
                Chilkat.Email chilkatEmail = null;
                chilkatEmail = FetchAEmail(imap, messageUID);                  

                if (chilkatEmail != null)
                {
                    MqEmailMessage = new MqEMail();
                    // The third argument tells Load whether the message came over IMAP, which is
                    // true whenever an Imap object was passed.
                    if (!MqEmailMessage.Load(chilkatEmail, _mailIntegration.Project, imap != null, integrParams.UseTidyDLL))
                    {
                        MqEventLog.LogWarning("The MqEmail representation of the message was null.");
                        
                        // In Debug mode a message that fails to load is only logged, and it is not
                        // marked as failed on the integration.
                        if (_mailIntegration != null && !integrParams.Debug)
                        {
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID);
                        }
                    }
                }
            }
            catch (System.Exception x)
            {
                MqEventLog.LogError("MailboxProcessor.PrepareEmailAndProcess, Failed to process message with UID " + messageUID + " in mailbox " + _mailIntegration.Mailbox + ". Error: " + x.Message);
            }

            return MqEmailMessage;
        }

        /// <summary>
        /// An IMAP UID must parse as a uint, so a non-numeric UID returns null without a log entry.
        /// The second argument of FetchSingle is true, so the number is treated as a UID, not a
        /// sequence number.
        /// </summary>
        private Chilkat.Email FetchAEmail(Chilkat.Imap imap, string messageUID)
        {
            Chilkat.Email chilkatEmail = null;

            if (imap != null)
            {
                if (uint.TryParse(messageUID, out uint uidOfEmail))
                {
                    chilkatEmail = imap.FetchSingle(uidOfEmail, true);
                    // On a failed fetch, Chilkat's LastErrorText is logged and the returned email
                    // may be null.
                    if (!imap.LastMethodSuccess)
                    {
                        MqEventLog.LogError(imap.LastErrorText);                        
                    }
                }
            }
            else
            {
                chilkatEmail = _chilkatMailManager.FetchEmail(messageUID);
            }
            
            return chilkatEmail;
        }

        /// <summary>
        /// Each call replaces the previous MailMan. If construction or unlocking throws, the error
        /// is logged and the field is returned as it stands.
        /// </summary>
        internal Chilkat.MailMan InitializeChilkatManager()
        {
            try
            {
                _chilkatMailManager = new Chilkat.MailMan();
                _chilkatMailManager.UnlockComponent(MqChilkat.UNLOCK_CODE);
            }
            catch (System.Exception x)
            {
                MqEventLog.LogError("Problem creating & unlocking Chilkat Mailmanager component." + System.Environment.NewLine + "Additional Info: " + x.Message);
            }
            return _chilkatMailManager;
        }
    }
}
