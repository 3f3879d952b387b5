/*
 * Handles actions that finish in one step by giving MqActionRun.Run a work function. In Simulate
 * mode Run only logs; otherwise it marks the action Complete with the text the work returns, or
 * Failed with the message of whatever it throws. Each handler reports its failures by throwing: a
 * nonzero exit code, a missing account, an unknown task. The e-mail and directory handlers first
 * read a settings record through a new MqCensusSessionCore and decrypt its stored password. Only
 * then do they contact the SMTP server or directory.
 */
namespace MqHRITActionExec
{
    using MqCenCore;
    using MqCenX20;
    using MqDBTools404;
    using MqUtilsNET;
    using System;
    using System.DirectoryServices;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;

    /// <summary>
    /// A command: the action's [Command] with its [Arguments], run through VNProcess (its output
    /// goes to the event log); an exit code other than 0 fails the action.
    /// </summary>
    public class MqCommand
    {
        public bool HandleRunCommand(IMqCenApp cenApp, CMqProject project, VNAction action, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            return MqActionRun.Run(cenApp, action, actionsDB, execMode, () =>
            {
                int exitCode = new VNProcess().RunCommand(action.Get("Command"), action.Get("Arguments"));
                if (exitCode != 0)
                {
                    // Throwing here is what makes a nonzero exit code fail the action, with this
                    // text as the logged note.
                    throw new InvalidOperationException(action.Get("Command") + " ended with exit code " + exitCode);
                }
                // Run logs this returned text as the note of the Complete status.
                return "exit code 0";
            });
        }
    }

    /// <summary>
    /// An e-mail to the action's [Email_To]: its name is the subject, its description the body.
    /// It is sent over SMTP with the notification settings (record 1600).
    /// </summary>
    public class MqEmail
    {
        private const int SMTP_SETTINGS_ID = 1600;

        public bool HandleSendEmail(IMqCenApp cenApp, CMqProject project, VNAction action, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            return MqActionRun.Run(cenApp, action, actionsDB, execMode, () =>
            {
                // The Value field of the settings record is the sender address used for the
                // message below.
                FieldValueCollection smtp = new MqCensusSessionCore(cenApp).Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.NotificationConfiguration, SMTP_SETTINGS_ID).GetFieldValues(ConfigurationItem.DtsFields.HostName, ConfigurationItem.DtsFields.Port, ConfigurationItem.DtsFields.Username, ConfigurationItem.DtsFields.Password, ConfigurationItem.DtsFields.Value);
                using (SmtpClient client = new SmtpClient(smtp.GetValueS(ConfigurationItem.DtsFields.HostName), smtp.Get(ConfigurationItem.DtsFields.Port).ValueL))
                using (MailMessage message = new MailMessage(smtp.GetValueS(ConfigurationItem.DtsFields.Value), action.Get("Email_To"), action.Name, action.Description))
                {
                    // With no username the message is sent without setting credentials on the
                    // client.
                    if (smtp.GetValueS(ConfigurationItem.DtsFields.Username) != "")
                    {
                        // The password is stored encrypted and is decrypted only to build the
                        // credential.
                        client.Credentials = new NetworkCredential(smtp.GetValueS(ConfigurationItem.DtsFields.Username), MqCenUtils.Decrypt(smtp.GetValueS(ConfigurationItem.DtsFields.Password)));
                    }
                    // A send error throws, so Run marks the action Failed with its message.
                    client.Send(message);
                }
                return "sent to " + action.Get("Email_To");
            });
        }
    }

    /// <summary>
    /// A directory task on the account named in [AD_Account]: [AD_Task] Disable or Enable sets its
    /// userAccountControl. The directory is the one in the settings (record 1601).
    /// </summary>
    public class MqActiveDirectory
    {
        private const int DIRECTORY_SETTINGS_ID = 1601;
        private const int ACCOUNTDISABLE = 2;

        public bool HandleADTask(IMqCenApp cenApp, CMqProject project, VNAction action, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            return MqActionRun.Run(cenApp, action, actionsDB, execMode, () =>
            {
                FieldValueCollection dir = new MqCensusSessionCore(cenApp).Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.NotificationConfiguration, DIRECTORY_SETTINGS_ID).GetFieldValues(ConfigurationItem.DtsFields.HostName, ConfigurationItem.DtsFields.Port, ConfigurationItem.DtsFields.Username, ConfigurationItem.DtsFields.Password, ConfigurationItem.DtsFields.Domain);
                string path = "LDAP://" + dir.GetValueS(ConfigurationItem.DtsFields.HostName) + ":" + dir.Get(ConfigurationItem.DtsFields.Port).ValueL + "/" + dir.GetValueS(ConfigurationItem.DtsFields.Domain);
                // Characters that are special in an LDAP filter (*, (, ), \ and NUL) become a
                // backslash and two hex digits, so "a*b" becomes "a\2ab".
                string account = string.Concat(action.Get("AD_Account").Select(c => "*()\\\0".IndexOf(c) >= 0 ? "\\" + ((int)c).ToString("x2") : c.ToString()));
                string task = action.Get("AD_Task");
                // AuthenticationTypes.None binds with the username and decrypted password as
                // given.
                using (DirectoryEntry root = new DirectoryEntry(path, dir.GetValueS(ConfigurationItem.DtsFields.Username), MqCenUtils.Decrypt(dir.GetValueS(ConfigurationItem.DtsFields.Password)), AuthenticationTypes.None))
                using (DirectorySearcher searcher = new DirectorySearcher(root, "(|(sAMAccountName=" + account + ")(cn=" + account + "))"))
                {
                    // Only the first entry whose account name or cn matches is changed.
                    SearchResult found = searcher.FindOne();
                    if (found == null)
                    {
                        throw new InvalidOperationException("no account " + action.Get("AD_Account") + " in " + path);
                    }
                    using (DirectoryEntry user = found.GetDirectoryEntry())
                    {
                        int flags = MqCenUtils.IfNullL(user.Properties["userAccountControl"].Value);
                        // An unknown task throws before anything is written, so the account is
                        // left as it was.
                        if (task != "Disable" && task != "Enable")
                        {
                            throw new InvalidOperationException("unknown directory task '" + task + "'");
                        }
                        // Only bit 2 changes. From 512, Disable gives 514, and Enable on 514 gives
                        // 512 again.
                        flags = task == "Disable" ? flags | ACCOUNTDISABLE : flags & ~ACCOUNTDISABLE;
                        user.Properties["userAccountControl"].Value = flags.ToString();
                        // Nothing reaches the directory until CommitChanges.
                        user.CommitChanges();
                    }
                }
                // This note is logged with the action's Complete status.
                return task + " " + action.Get("AD_Account");
            });
        }
    }
}
