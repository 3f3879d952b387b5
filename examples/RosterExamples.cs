using System;
using System.IO;
using System.Threading;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;

namespace Examples
{
    /// <summary>
    /// The host's part for 004's roster calls: each opens the install's session, starts the run (an
    /// async void call) and waits, as a host would, for its "End" line in Logs/Examples.log, or for
    /// an error the run logs (then exit 1).
    /// </summary>
    static class RosterExamples
    {
        public static int OneRosterImport()
        {
            return Run(s => new OneRosterConnector().ImportUsers(s), "ImportUsers: End");
        }

        public static int PowerSchoolImport()
        {
            return Run(s => new PowerSchoolConnector().ImportUsers(s), "PowerSchoolConnector.ImportUsers - End");
        }

        /// <summary>
        /// The count per school and for the district is logged as a warning; query is a q= condition such as school_enrollment.enroll_status==A.
        /// </summary>
        public static int PowerSchoolCount(string query)
        {
            return Run(s => new PowerSchoolConnector().GetStudentsCount(s, query), "PowerSchoolConnector.GetStudentsCount - End");
        }

        public static int PowerSchoolTestExtensions()
        {
            return Run(s => new PowerSchoolConnector().TestPowerSchoolExtensions(s), "PowerSchoolConnector.TestPowerSchoolExtensions - End");
        }

        private static int Run(Action<MqCensusSessionCore> start, string endLine)
        {
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore();
            if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile, "<examples-session-key>"))
            {
                Console.Error.WriteLine("No install at " + VIZORInstallationPaths.Root() + "; run the setup program first.");
                return 1;
            }
            string log = MqEventLog.LogFile;
            long start0 = File.Exists(log) ? new FileInfo(log).Length : 0;
            start(session);
            for (DateTime until = DateTime.Now.AddHours(1); DateTime.Now < until; Thread.Sleep(200))
            {
                if (!File.Exists(log))
                    continue;
                using (FileStream fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.Seek(start0, SeekOrigin.Begin);
                    string added = new StreamReader(fs).ReadToEnd();
                    if (added.Contains("\t" + MqEventLog.EventLogLevel.Error + "\t"))
                    {
                        Console.Error.WriteLine("The run logged an error; see " + log);
                        return 1;
                    }
                    if (added.Contains(endLine))
                    {
                        Console.WriteLine("Done; the run is logged in " + log);
                        return 0;
                    }
                }
            }
            Console.Error.WriteLine("The run did not end within an hour; see " + log);
            return 1;
        }
    }
}
