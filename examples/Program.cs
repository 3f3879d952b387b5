using System;

namespace Examples
{
    /// <summary>
    /// Does the host's part for the libraries' public calls: mono Examples.exe &lt;command&gt; [args],
    /// on the install in VN_INSTALL_DIR. Each command is a static method in its area's file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            switch (command)
            {
                case "oneroster-import":
                    return RosterExamples.OneRosterImport();
                case "powerschool-import":
                    return RosterExamples.PowerSchoolImport();
                case "powerschool-count":
                    return RosterExamples.PowerSchoolCount(args.Length > 1 ? args[1] : "");
                case "powerschool-test-extensions":
                    return RosterExamples.PowerSchoolTestExtensions();
                case "mail-pass":
                    return MailExamples.Pass();
                case "mail-query":
                    return MailExamples.Query(args);
                case "actions-add":
                    return ActionExamples.Add(args, false);
                case "actions-add-by-resource":
                    return ActionExamples.Add(args, true);
                case "gsuite-tokens":
                    return GSuiteExamples.Run(args);
                default:
                    Console.Error.WriteLine("usage: mono Examples.exe <command> [args]; unknown command '" + command + "'");
                    return 2;
            }
        }
    }
}
