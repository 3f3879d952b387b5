using System;
using System.Collections.Generic;
using System.Linq;
using MqUtilsNET;
using Newtonsoft.Json;
using VNDBUtils;

namespace MqCenCore
{
    public partial class ConfigurationItem
    {
        /// <summary>
        /// The fields of import rules and of the OneRoster and PowerSchool settings (IDs 1200-1249).
        /// </summary>
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Entity_Type = new DeclaredDtsField(1200, "Entity_Type");
            public static readonly DeclaredDtsField Source_System = new DeclaredDtsField(1201, "Source_System");
            public static readonly DeclaredDtsField Service_URL = new DeclaredDtsField(1202, "Service_URL");
            public static readonly DeclaredDtsField Mapped_Fields = new DeclaredDtsField(1203, "Mapped_Fields");
            public static readonly DeclaredDtsField Default_Values = new DeclaredDtsField(1204, "Default_Values");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(1205, "Organization");
            public static readonly DeclaredDtsField MaximumItems = new DeclaredDtsField(1206, "MaximumItems");
            public static readonly DeclaredDtsField Last_Run_Count = new DeclaredDtsField(1207, "Last_Run_Count");
            public static readonly DeclaredDtsField Last_Run_Status = new DeclaredDtsField(1208, "Last_Run_Status");
            public static readonly DeclaredDtsField TypesToImport_OneRoster = new DeclaredDtsField(1209, "TypesToImport_OneRoster");
            public static readonly DeclaredDtsField TypesToImport_PowerSchool = new DeclaredDtsField(1210, "TypesToImport_PowerSchool");
        }

        /// <summary>
        /// The values chosen in a multi-choice field, kept as comma-separated text; null when there is no record.
        /// </summary>
        public MultiChoiceValues GetFieldValueMC(Field field)
        {
            DtsRecord record = DtsRecord;
            return record == null ? null : new MultiChoiceValues(record.GetFieldValueS(field));
        }
    }

    /// <summary>
    /// The values chosen in a multi-choice field.
    /// </summary>
    public class MultiChoiceValues
    {
        public List<string> Values { get; private set; }

        public MultiChoiceValues(string text)
        {
            Values = text.Split(',').Select(v => v.Trim()).Where(v => v != "").ToList();
        }
    }

    /// <summary>
    /// A mapping of a column of the source (a dotted path such as "name.first_name") to a field.
    /// </summary>
    public class MappedField
    {
        public int FieldID { get; set; }
        public string ExternalFieldName { get; set; }
        public bool CreateChoiceValIfMissing { get; set; }
    }

    /// <summary>
    /// The value a field takes when the source gives none.
    /// </summary>
    public class DefaultValueField
    {
        public int FieldID { get; set; }
        public string DefaultValue { get; set; }
    }

    public partial class SecurityToken
    {
        /// <summary>
        /// The JSON answer of an OAuth2 token endpoint.
        /// </summary>
        public class TokenResponse
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
        }
    }

    /// <summary>
    /// An import rule: a configuration record (Item_Type 4) naming what is imported ([Entity_Type]) from
    /// which source ([Source_System]), the service address and credentials, the field mappings
    /// ([Mapped_Fields], JSON list of MappedField) and default values ([Default_Values], JSON list of
    /// DefaultValueField). Its schedule is the ScheduledTask kept on the same record.
    /// </summary>
    public partial class ImportRule
    {
        public enum ImportEntityType
        {
            USERS = 1,
            Individual = 2,
            UserAccount = 3,
            Time = 4,
            Assets = 5
        }

        public enum SourceSystemType
        {
            ONEROSTER = 1,
            PowerSchool = 2,
            Google = 3,
            GoogleApi = 4,
            Excel = 5,
            JAMF = 6,
            Azure = 7
        }

        private List<MappedField> _mappedFields;
        private List<DefaultValueField> _defaultValues;

        public ImportRule(VNProject project, int id)
        {
            ID = id;
            DtsRecord = new DtsRecord(project, id);
        }

        public int ID { get; private set; }
        public DtsRecord DtsRecord { get; private set; }

        /// <summary>
        /// The organization the imported records belong to when neither the source nor a default value names one.
        /// </summary>
        public OrganizationAccount Organization { get; set; }

        /// <summary>
        /// The number of source records of the current page.
        /// </summary>
        public int TotalProcessed { get; set; }

        /// <summary>
        /// The number of records created or updated since InitializeImport.
        /// </summary>
        public int TotalImported { get; set; }

        public bool Enabled
        {
            get { return DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Enabled) == 1; }
        }

        public string ServiceURL
        {
            get { return DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Service_URL); }
        }

        public string ClientID
        {
            get { return DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.ClientID); }
        }

        public string SecretKey
        {
            get { return MqCenUtils.Decrypt(DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey)); }
        }

        /// <summary>
        /// Read once from the record; mappings added to the list last as long as this object.
        /// </summary>
        public List<MappedField> MappedFields
        {
            get { return _mappedFields ?? (_mappedFields = Parse<MappedField>(ConfigurationItem.DtsFields.Mapped_Fields)); }
        }

        /// <summary>
        /// The record's default values and those added by AddDefaultValue since the last Reset.
        /// </summary>
        public List<DefaultValueField> DefaultValues
        {
            get { return _defaultValues ?? (_defaultValues = Parse<DefaultValueField>(ConfigurationItem.DtsFields.Default_Values)); }
        }

        private List<T> Parse<T>(Field field)
        {
            string json = DtsRecord.GetFieldValueS(field);
            return json == "" ? new List<T>() : JsonConvert.DeserializeObject<List<T>>(json);
        }

        /// <summary>
        /// Sets the field's default value (replacing one it has) until the next Reset.
        /// </summary>
        public void AddDefaultValue(Field field, string value)
        {
            DefaultValues.RemoveAll(d => d.FieldID == field.ID);
            DefaultValues.Add(new DefaultValueField { FieldID = field.ID, DefaultValue = value });
        }

        /// <summary>
        /// Goes back to the default values of the record.
        /// </summary>
        public void Reset()
        {
            _defaultValues = null;
        }

        /// <summary>
        /// Starts a run; clearCounts sets the counts back to zero.
        /// </summary>
        public void InitializeImport(bool clearCounts)
        {
            if (clearCounts)
            {
                TotalProcessed = 0;
                TotalImported = 0;
            }
            MqEventLog.LogInformation("ImportRule " + ID + ": import started");
        }

        /// <summary>
        /// Ends a run: records the number of records imported ([Last_Run_Count]) and the run with its status.
        /// </summary>
        public void FinalizeImport(int status)
        {
            FieldValueCollection values = new FieldValueCollection(DtsRecord.Project);
            values.Add(ConfigurationItem.DtsFields.Last_Run_Count, TotalImported, "");
            DtsRecord.Update(values);
            SetLastRunData(status);
            MqEventLog.LogInformation("ImportRule " + ID + ": import finished, " + TotalImported + " records imported");
        }

        /// <summary>
        /// Records a run: [Last_Run] is now, [Last_Run_Status] the status (1 = done), and the run request is cleared.
        /// </summary>
        public void SetLastRunData(int status)
        {
            GetScheduledTask().FinishRun();
            FieldValueCollection values = new FieldValueCollection(DtsRecord.Project);
            values.Add(ConfigurationItem.DtsFields.Last_Run_Status, status, "");
            DtsRecord.Update(values);
        }

        public void SetLastRunData()
        {
            SetLastRunData(1);
        }

        public ScheduledTask GetScheduledTask()
        {
            return new ScheduledTask(DtsRecord.Project, ID);
        }

        public bool IsTimeToRun()
        {
            return GetScheduledTask().IsTimeToRun();
        }
    }

    /// <summary>
    /// Finds import rules among the configuration records.
    /// </summary>
    public static class ImportRuleCollection
    {
        /// <summary>
        /// The import rules of that entity and source, or null when there are none.
        /// </summary>
        public static List<ImportRule> Load(ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            VNProject project = session.Projects.Get(VNProject.ProjTemplate.ImportManager);
            SQLStatementBuilder ssb = new SQLStatementBuilder();
            ssb.AddCondition(ConfigurationItem.DtsFields.Item_Type.Name, (int)ConfigurationItemManager.ConfigurationItemType.ImportRule);
            ssb.AddCondition(ConfigurationItem.DtsFields.Entity_Type.Name, (int)entity);
            ssb.AddCondition(ConfigurationItem.DtsFields.Source_System.Name, (int)source);
            List<ImportRule> rules = project.Records.GetIDs(ssb).Select(id => new ImportRule(project, id)).ToList();
            return rules.Count == 0 ? null : rules;
        }

        public static ImportRule GetFirst(ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            return Load(entity, source, session)?.FirstOrDefault();
        }

        /// <summary>
        /// The configuration record with this ID as an import rule, or null when there is none.
        /// </summary>
        public static ImportRule Get(int id, MqCensusSessionCore session)
        {
            VNProject project = session.Projects.Get(VNProject.ProjTemplate.ImportManager);
            return project.Records.GetRecord(id, false) == null ? null : new ImportRule(project, id);
        }
    }
}
