using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public class SetupParams
    {
        public bool ExecutedFromDailyTask { get; set; }
    }

    /// <summary>
    /// Creates what an install lacks without harming what it has: the folders, ServiceLogon.ini and
    /// every datastore from the Schema folder (Schema/&lt;datastore&gt;.sql first, then
    /// the parts Schema/&lt;datastore&gt;.&lt;part&gt;.sql).
    /// </summary>
    public class ApplicationSetup
    {
        public const string DEFAULT_USER = "Administrator";

        public void ForceSetup()
        {
            string root = VIZORInstallationPaths.Root();
            foreach (string folder in new[] { root, VIZORInstallationPaths.DataFolder(), VIZORInstallationPaths.LogsFolder(), VIZORInstallationPaths.DataExportFolder(), VIZORInstallationPaths.TempFolder() })
                Directory.CreateDirectory(folder);
            string logonFile = VNLogonInfoFile.GetServiceLogonInfoFile();
            if (!File.Exists(logonFile))
                File.WriteAllText(logonFile, "User=" + DEFAULT_USER + Environment.NewLine + "CenSessionFile=" + Path.Combine("Data", "census.db") + Environment.NewLine);
            string dataFolder = Path.GetDirectoryName(new VNLogonInfoFile(logonFile).CenSessionFile);
            foreach (string schema in Directory.GetFiles(SchemaFolder(), "*.sql").OrderBy(f => Path.GetFileName(f).Split('.').Length).ThenBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(schema).Split('.')[0];
                RunSchema(new VNDataStore(Path.Combine(dataFolder, name + ".db")), File.ReadAllText(schema));
            }
            MqEventLog.LogInformation("ApplicationSetup: the install at " + root + " is set up.");
        }

        /// <summary>
        /// The setup run by the service's daily task: it brings an existing install's datastores up
        /// to date; an install is only created by the setup program.
        /// </summary>
        public void Setup(SetupParams setupParams)
        {
            if (setupParams.ExecutedFromDailyTask && !File.Exists(VNLogonInfoFile.GetServiceLogonInfoFile()))
            {
                MqEventLog.LogWarning("ApplicationSetup: no install at " + VIZORInstallationPaths.Root() + "; run the setup program first.");
                return;
            }
            ForceSetup();
        }

        private static string SchemaFolder()
        {
            foreach (string dir in new[] { Path.GetDirectoryName(new Uri(typeof(ApplicationSetup).Assembly.CodeBase).LocalPath), AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin") })
            {
                if (Directory.Exists(Path.Combine(dir, "Schema")))
                    return Path.Combine(dir, "Schema");
            }
            throw new DirectoryNotFoundException("Schema folder not found beside " + typeof(ApplicationSetup).Assembly.CodeBase);
        }

        /// <summary>
        /// Runs each statement; a column that is there already is not added again.
        /// </summary>
        private static void RunSchema(VNDataStore store, string sql)
        {
            foreach (string statement in Regex.Split(Regex.Replace(sql, @"^--.*$", "", RegexOptions.Multiline), @";\s*$", RegexOptions.Multiline).Select(s => s.Trim()).Where(s => s != ""))
            {
                Match addColumn = Regex.Match(statement, @"^ALTER TABLE \[(\w+)\] ADD COLUMN \[(\w+)\]", RegexOptions.IgnoreCase);
                if (!addColumn.Success || !store.ColumnExists(addColumn.Groups[1].Value, addColumn.Groups[2].Value))
                    store.Execute(statement);
            }
        }
    }

    /// <summary>
    /// Prepares a connector's export folder: creates it and places the exporter tool in it.
    /// </summary>
    public class ExtConnectorSetup
    {
        public const string EXPORTER_EXE = "VNExtConnector.exe";

        public void Setup(string folder)
        {
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, EXPORTER_EXE);
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EXPORTER_EXE);
            if (!File.Exists(target))
            {
                if (File.Exists(source))
                    File.Copy(source, target);
                else
                    MqEventLog.LogWarning("ExtConnectorSetup: " + source + " is not found; " + folder + " has no exporter tool.");
            }
        }
    }
}
