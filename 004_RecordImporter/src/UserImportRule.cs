using System;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Turns the text of a mapped column into what the user field keeps: a location (name or full
    /// name) or an organization name becomes its ID ("" when there is none), a category name its number.
    /// </summary>
    public class UserDataConverter
    {
        private readonly MqCensusSessionCore _session;

        public ImportRule ImportRule { get; set; }

        public UserDataConverter(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Converts the row's value in the column; a column without a mapping is left as it is.
        /// </summary>
        public void ConvertMappedDataRowColumn(DataColumn column, MappedDataRow row, MappedField mappedField)
        {
            if (mappedField != null)
                row.Row[column] = ConvertValue(mappedField.FieldID, row.Row[column].IfNull());
        }

        public string ConvertValue(int fieldID, string value)
        {
            if (value == "" || MqCenUtils.IsNumeric(value))
                return value;
            if (fieldID == UserAccount.DtsFields.Location.ID)
                return _session.Locations.FirstWithAnyKey(value)?.ID.ToString() ?? "";
            if (fieldID == UserAccount.DtsFields.Organization.ID)
                return new OrganizationCollection(_session).Get(value)?.ID.ToString() ?? "";
            if (fieldID == UserAccount.DtsFields.Category.ID && Enum.TryParse(value, true, out UserAccount.CategoryEnum category))
                return ((int)category).ToString();
            return value;
        }
    }

    /// <summary>
    /// Imports user accounts with an import rule.
    /// </summary>
    public class UserImportRule
    {
        private readonly MqCensusSessionCore _session;

        public ImportRule ImpRuleDefinition { get; private set; }

        /// <summary>
        /// Rows without an e-mail are left out.
        /// </summary>
        public bool SkipIfNoEmail { get; set; }

        public UserImportRule(MqCensusSessionCore session, ImportRule rule)
        {
            _session = session;
            ImpRuleDefinition = rule;
        }

        /// <summary>
        /// Drops the default values added for the previous table.
        /// </summary>
        public void Reset()
        {
            ImpRuleDefinition.Reset();
        }

        /// <summary>
        /// Creates or updates one user per row from the mapped columns, with the rule's default values
        /// (and organization) for the fields the row leaves empty. A user is found again by PowerSchool ID,
        /// external ID, e-mail or name, in that order. Each is marked imported now and active, put in the
        /// groups, and counted in ImpRuleDefinition.TotalImported. A row without a user name is skipped.
        /// </summary>
        public void Import(DataTable records, string[] groups)
        {
            VNProject project = _session.Projects.GetUsersProject();
            UserDataConverter converter = new UserDataConverter(_session) { ImportRule = ImpRuleDefinition };
            foreach (DataRow row in records.Rows)
            {
                try
                {
                    FieldValueCollection values = new FieldValueCollection(project);
                    if (ImpRuleDefinition.Organization != null && ImpRuleDefinition.Organization.ID > 0)
                        values.Add(UserAccount.DtsFields.Organization, ImpRuleDefinition.Organization.ID, "");
                    foreach (DefaultValueField value in ImpRuleDefinition.DefaultValues)
                        Put(values, project, converter, value.FieldID, value.DefaultValue);
                    foreach (MappedField mapping in ImpRuleDefinition.MappedFields.Where(m => VNDataRow.ColumnExists(row, m.ExternalFieldName)))
                        Put(values, project, converter, mapping.FieldID, VNDataRow.Get(row, mapping.ExternalFieldName));
                    if (SkipIfNoEmail && values.GetValueS(UserAccount.DtsFields.Email) == "")
                    {
                        MqEventLog.LogInformation("UserImportRule.Import: " + values.GetValueS(UserAccount.DtsFields.Name) + " is skipped, it has no e-mail");
                        continue;
                    }
                    if (values.GetValueS(UserAccount.DtsFields.Name) == "")
                    {
                        MqEventLog.LogWarning("UserImportRule.Import: a row without a user name is skipped, the user name is the key");
                        continue;
                    }
                    values.Add(UserAccount.DtsFields.Last_Imported_Date, DateTime.Now, "");
                    values.Add(UserAccount.DtsFields.State, (int)UserAccount.State.Active, "");
                    int id = FindUser(project, values);
                    if (id > 0)
                        project.Records.Update(new[] { id }, values);
                    else
                        id = project.Records.Add(values);
                    foreach (string group in groups)
                        project.DataStore(VNDataStore.DataStoreType.main).Execute("INSERT OR IGNORE INTO [tblUserGroups] ([UserID], [GroupName]) VALUES (@p0, @p1)", id, group);
                    ImpRuleDefinition.TotalImported++;
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }
        }

        private static void Put(FieldValueCollection values, VNProject project, UserDataConverter converter, int fieldID, string value)
        {
            Field field = project.Fields.GetField(fieldID);
            value = converter.ConvertValue(fieldID, value);
            if (field != null && value != "")
                values.Add(field, value, "");
        }

        private static int FindUser(VNProject project, FieldValueCollection values)
        {
            foreach (Field field in new[] { UserAccount.DtsFields.ExternalID_PowerSchool, UserAccount.DtsFields.ExternalID, UserAccount.DtsFields.Email, UserAccount.DtsFields.Name })
            {
                string value = values.GetValueS(field);
                if (value == "")
                    continue;
                SQLStatementBuilder ssb = new SQLStatementBuilder();
                ssb.AddCondition(field.Name, value);
                int[] ids = project.Records.GetIDs(ssb);
                if (ids.Length > 0)
                    return ids[0];
            }
            return 0;
        }
    }
}
