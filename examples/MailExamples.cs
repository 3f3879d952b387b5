using System;
using MqCenCore;
using MqMailCheck;
using MqUtilsNET;

namespace Examples
{
    /// <summary>
    /// mail-pass: one IncomingMailMonitor pass over every email-posting project, as its service thread runs it.
    /// mail-query PROJECT_ID MAILBOX FROM TO: the range query for one mailbox (its e-mail address) of one project.
    /// Both report in the install's log.
    /// </summary>
    public static class MailExamples
    {
        private sealed class ServiceThread : IMqServiceThread
        {
            public bool Running => true;
        }

        public static int Pass()
        {
            new IncomingMailMonitor { ParentThread = new ServiceThread() }.Start();
            Console.WriteLine("mail pass done, see " + MqEventLog.LogFile);
            return 0;
        }

        public static int Query(string[] args)
        {
            if (args.Length < 5 || !int.TryParse(args[1], out int projectID))
            {
                Console.Error.WriteLine("usage: Examples.exe mail-query PROJECT_ID MAILBOX FROM TO");
                return 2;
            }
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            VNProject project = session.OpenTrustedSession(logon.User, logon.CenSessionFile, "<examples-session-key>") ? session.Projects.Get(projectID) : null;
            if (project == null)
            {
                Console.Error.WriteLine("no install or no project " + projectID);
                return 1;
            }
            new IncomingMailMonitor().QueryEmails(project, new MailIntegrationParameters { OnlyProcessMailbox = args[2] }, args[3], args[4]);
            Console.WriteLine("mail query done, see " + MqEventLog.LogFile);
            return 0;
        }
    }
}
