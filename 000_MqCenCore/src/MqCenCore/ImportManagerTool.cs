using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace VNDBUtils
{
    public partial class DtsRecordCollection
    {
        /// <summary>
        /// Updates the records whose first field has the first value, else creates one when create is
        /// set; gives the ID of the record saved, 0 when none was.
        /// </summary>
        public int AddOrUpdate(FieldValueCollection values, bool create)
        {
            if (values.Count == 0 || values[0].ValueS == "")
                return 0;
            SQLStatementBuilder ssb = new SQLStatementBuilder();
            ssb.AddCondition(values[0].Field.Name, values[0].Value);
            int[] ids = GetIDs(ssb);
            if (ids.Length > 0)
                return Update(ids, values) ? ids[0] : 0;
            return create ? Add(values) : 0;
        }
    }
}

namespace MqCenCore
{
    public partial class ConfigurationItem
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Import_File = new DeclaredDtsField(1290, "Import_File");
            public static readonly DeclaredDtsField Target_Project = new DeclaredDtsField(1291, "Target_Project");
            public static readonly DeclaredDtsField Field_Mappings = new DeclaredDtsField(1292, "Field_Mappings");
            public static readonly DeclaredDtsField Create_New = new DeclaredDtsField(1293, "Create_New");
        }
    }

    /// <summary>
    /// Imports the CSV files the external connectors export. Each rule is a configuration record
    /// (its ID is the ImportRuleID value) naming the file under the data export folder, the target
    /// project, the mappings "Column=CSV header;..." (a value in double quotes is a constant; the
    /// first mapping is the key that finds an existing record) and whether missing records are created.
    /// </summary>
    public class ImportManagerTool
    {
        public enum ImportRuleID
        {
            Import_Sel_Hardware_SCCM = 400,
            Import_Sel_Software_SCCM = 401,
            Import_Sel_NetDev_SCCM = 402,
            Import_SCCMToPhoneAssets = 403,
            Import_SCCMToAssets = 404,
            Import_SCCMToAllocations = 405,
            Import_SolarWindsToAssets = 406,
            Import_SolarWindsToAllocations = 407,
            AutoIntegrationCSUProdAssets = 408,
            AutoIntegrationCSUProdSoftware = 409,
            AutoIntegrationCSUProdUsers = 410,
            AutoIntegrationPhoneAssets = 411,
            AutoIntegrationVectorDiscovery = 412
        }

        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();

        /// <summary>
        /// Works on the install's census database named by the service logon file.
        /// </summary>
        public ImportManagerTool()
        {
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            _session.OpenTrustedSession(logon.User, logon.CenSessionFile, "");
        }

        /// <summary>
        /// Creates or updates the target records from the rule's file; a missing file is logged.
        /// </summary>
        public void Import(ImportRuleID ruleID)
        {
            try
            {
                DtsRecord rule = _session.Projects.Get(VNProject.ProjTemplate.ImportManager).Records.GetRecord((int)ruleID, false);
                if (rule == null)
                {
                    MqEventLog.LogWarning("ImportManagerTool: no import rule " + ruleID);
                    return;
                }
                string file = Path.Combine(VIZORInstallationPaths.DataExportFolder(), rule.GetFieldValueS(ConfigurationItem.DtsFields.Import_File));
                if (!File.Exists(file))
                {
                    MqEventLog.LogWarning("ImportManagerTool: " + ruleID + ": the file " + file + " is not found; nothing imported.");
                    return;
                }
                VNProject project = _session.Projects.Get(rule.GetFieldValueL(ConfigurationItem.DtsFields.Target_Project));
                bool create = rule.GetFieldValueL(ConfigurationItem.DtsFields.Create_New) == 1;
                string[][] mappings = rule.GetFieldValueS(ConfigurationItem.DtsFields.Field_Mappings).Split(';')
                    .Select(m => m.Split(new[] { '=' }, 2).Select(s => s.Trim()).ToArray()).Where(m => m.Length == 2).ToArray();
                List<string[]> rows = ReadCsv(file);
                int saved = 0;
                foreach (string[] row in rows.Skip(1))
                {
                    FieldValueCollection values = new FieldValueCollection(project);
                    for (int i = 0; i < mappings.Length; i++)
                    {
                        string source = mappings[i][1];
                        int col = Array.FindIndex(rows[0], h => string.Equals(h.Trim(), source, StringComparison.OrdinalIgnoreCase));
                        string value = source.StartsWith("\"") ? source.Trim('"') : col >= 0 && col < row.Length ? row[col].Trim() : null;
                        if (value != null)
                            values.Add(new Field { ID = i, Name = mappings[i][0] }, value, "");
                    }
                    if (values.Count > 0 && values[0].Field.ID == 0 && project.Records.AddOrUpdate(values, create) > 0)
                        saved++;
                }
                MqEventLog.LogInformation("ImportManagerTool: " + ruleID + " from " + file + ": " + saved + " records created or updated.");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The rows of a CSV file: comma separated, double quotes around a value that holds commas,
        /// quotes or line breaks.
        /// </summary>
        private static List<string[]> ReadCsv(string file)
        {
            List<string[]> rows = new List<string[]>();
            List<string> row = new List<string>();
            StringBuilder cell = new StringBuilder();
            string text = File.ReadAllText(file) + "\n";
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted && c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    cell.Append(text[++i]);
                else if (c == '"')
                    quoted = !quoted;
                else if (!quoted && (c == ',' || c == '\n'))
                {
                    row.Add(cell.ToString());
                    cell.Clear();
                    if (c == '\n')
                    {
                        if (row.Count > 1 || row[0] != "")
                            rows.Add(row.ToArray());
                        row.Clear();
                    }
                }
                else if (quoted || c != '\r')
                    cell.Append(c);
            }
            return rows;
        }
    }
}
