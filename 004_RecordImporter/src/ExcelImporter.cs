using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ExcelDataReader;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Reads the first sheet of a workbook (.xlsx or .xls) into a table: the first row names the
    /// columns and every value is kept as text; empty rows are left out.
    /// </summary>
    class ExcelDataConverter
    {
        public DataTable Read(string file)
        {
            DataTable table = new DataTable();
            using (FileStream stream = File.OpenRead(file))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                while (reader.Read())
                {
                    if (table.Columns.Count == 0)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                            table.Columns.Add(reader.GetValue(i).IfNull().Trim());
                        continue;
                    }
                    object[] values = Enumerable.Range(0, table.Columns.Count).Select(i => (object)(i < reader.FieldCount ? reader.GetValue(i).IfNull() : "")).ToArray();
                    if (values.Any(v => (string)v != ""))
                        table.Rows.Add(values);
                }
            }
            return table;
        }
    }

    /// <summary>
    /// Imports users and assets from the workbooks named by the Excel import rules: [Import_File] is a
    /// path under the data export folder (or a full path), the rule's mappings name the columns.
    /// A rule runs when its time has come: a run is asked for, or it is enabled and its interval has passed.
    /// </summary>
    public class ExcelImporter
    {
        private readonly MqCensusSessionCore _session;

        public ExcelImporter(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Imports users: location and organization names are resolved first (ExcelUsersDataConverter),
        /// then each row creates or updates a user.
        /// </summary>
        /// <param name="workbook">The workbook to read; "" reads the one the rule names.</param>
        public void ImportUsers(string workbook)
        {
            Run(ImportRule.ImportEntityType.UserAccount, workbook, (rule, records) =>
            {
                new ExcelUsersDataConverter().ConvertAll(records, _session, rule);
                new UserImportRule(_session, rule).Import(records, new string[0]);
            });
        }

        /// <summary>
        /// Imports assets into the assets project; the rule's first mapped column is the key that
        /// finds an asset again.
        /// </summary>
        /// <param name="updateOnly">True updates the assets found and creates none; false also creates the missing ones.</param>
        /// <param name="workbook">The workbook to read; "" reads the one the rule names.</param>
        public void ImportAssets(bool updateOnly, string workbook)
        {
            Run(ImportRule.ImportEntityType.Assets, workbook, (rule, records) => rule.TotalImported += SaveAssets(_session, records, rule.MappedFields, !updateOnly));
        }

        private void Run(ImportRule.ImportEntityType entity, string workbook, Action<ImportRule, DataTable> import)
        {
            foreach (ImportRule rule in ImportRuleCollection.Load(entity, ImportRule.SourceSystemType.Excel, _session) ?? new List<ImportRule>())
            {
                try
                {
                    if (!rule.IsTimeToRun())
                        continue;
                    string file = Path.Combine(VIZORInstallationPaths.DataExportFolder(), string.IsNullOrEmpty(workbook) ? rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Import_File) : workbook);
                    if (!File.Exists(file))
                    {
                        MqEventLog.LogWarning("ExcelImporter: import rule " + rule.ID + ": the workbook " + file + " is not found.");
                        continue;
                    }
                    rule.InitializeImport(true);
                    DataTable records = new ExcelDataConverter().Read(file);
                    rule.TotalProcessed = records.Rows.Count;
                    import(rule, records);
                    rule.FinalizeImport(1);
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Creates (when create is set) or updates an asset per row from the mapped columns, the first
        /// being the key; gives the number saved.
        /// </summary>
        internal static int SaveAssets(MqCensusSessionCore session, DataTable records, IEnumerable<MappedField> mappings, bool create)
        {
            VNProject project = session.Projects.Get(VNProject.ProjTemplate.AssetManager);
            int saved = 0;
            foreach (DataRow row in records.Rows)
            {
                FieldValueCollection values = new FieldValueCollection(project);
                foreach (MappedField mapping in mappings.Where(m => VNDataRow.ColumnExists(row, m.ExternalFieldName) && project.Fields.Exists(m.FieldID)))
                    values.Add(project.Fields.GetField(mapping.FieldID), VNDataRow.Get(row, mapping.ExternalFieldName), "");
                if (project.Records.AddOrUpdate(values, create) > 0)
                    saved++;
            }
            return saved;
        }
    }
}
