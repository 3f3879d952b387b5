/*
 * Reads the install's settings and schedules from records of the settings project.
 * ConfigurationItemManager casts a Setting or Property enum value straight to a record ID and
 * reads that record's [Value] text, converting it to a number or yes/no when asked.
 * ConfigurationItem and ScheduledTask wrap a record chosen by a RecordIDs value. ScheduledTask
 * decides from [Run_Now], [Enabled], [Interval_Minutes] and [Last_Run] whether a task is due. It
 * runs a caller's delegate with the project's session, and it stamps [Last_Run] and clears
 * [Run_Now] only after the delegate returns true.
 */
using System;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A configuration item: a record of the configuration project.
    /// </summary>
    public partial class ConfigurationItem
    {
        /// <summary>
        /// Fixed record IDs of the configuration project.
        /// </summary>
        public enum RecordIDs
        {
            /// <summary>
            /// Each value is itself the record's nID, so renumbering a member points the code at a
            /// different record. GetRecord and GetScheduledTask cast it straight to that ID.
            /// </summary>
            UseSCCMConnector = 101,
            UseSolarWindsConnector = 102,
            UseVecDiscoveryConnector = 103,
            AutoDISCInSWInventory = 104,
            ActionsRunner = 105,
            DailyDepreciation = 106,
            DailyReconcileInstasWithAssets = 107,
            UserChangeStatusTo = 108,
            RemoveSampleData = 109,
            OneRoster = 110,
            PowerSchool = 111
        }

        /// <summary>
        /// The fields of configuration records (IDs 1000-1999).
        /// </summary>
        public static partial class DtsFields
        {
            /// <summary>
            /// These are field IDs, which are numbered apart from the record IDs above. The 1000
            /// range here stays clear of the 1300 mail range declared in the other part.
            /// </summary>
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(1000, "Name");
            public static readonly DeclaredDtsField Item_Type = new DeclaredDtsField(1001, "Item_Type");
            public static readonly DeclaredDtsField Value = new DeclaredDtsField(1002, "Value");
            public static readonly DeclaredDtsField Enabled = new DeclaredDtsField(1003, "Enabled");
            public static readonly DeclaredDtsField Interval_Minutes = new DeclaredDtsField(1004, "Interval_Minutes");
            public static readonly DeclaredDtsField Last_Run = new DeclaredDtsField(1005, "Last_Run");
            public static readonly DeclaredDtsField Run_Now = new DeclaredDtsField(1006, "Run_Now");
            public static readonly DeclaredDtsField UseLocalConnector = new DeclaredDtsField(1007, "UseLocalConnector");
            public static readonly DeclaredDtsField Change_the_Status_of_the_User_to = new DeclaredDtsField(1008, "Change_the_Status_of_the_User_to");
            /// <summary>
            /// The IDs skip 1009 and jump from 1015 to 1020; no field here fills those gaps.
            /// </summary>
            public static readonly DeclaredDtsField Method = new DeclaredDtsField(1010, "Method");
            public static readonly DeclaredDtsField Domain = new DeclaredDtsField(1011, "Domain");
            public static readonly DeclaredDtsField HostName = new DeclaredDtsField(1012, "HostName");
            public static readonly DeclaredDtsField Port = new DeclaredDtsField(1013, "Port");
            public static readonly DeclaredDtsField Username = new DeclaredDtsField(1014, "Username");
            public static readonly DeclaredDtsField Password = new DeclaredDtsField(1015, "Password");
            public static readonly DeclaredDtsField AccessToken = new DeclaredDtsField(1020, "AccessToken");
            public static readonly DeclaredDtsField RefreshToken = new DeclaredDtsField(1021, "RefreshToken");
            public static readonly DeclaredDtsField ExpirationDate = new DeclaredDtsField(1022, "ExpirationDate");
            public static readonly DeclaredDtsField ClientID = new DeclaredDtsField(1023, "ClientID");
            public static readonly DeclaredDtsField SecretKey = new DeclaredDtsField(1024, "SecretKey");
            public static readonly DeclaredDtsField TenantID = new DeclaredDtsField(1025, "TenantID");
            public static readonly DeclaredDtsField Scope = new DeclaredDtsField(1026, "Scope");
            public static readonly DeclaredDtsField MailClientID = new DeclaredDtsField(1027, "MailClientID");
            public static readonly DeclaredDtsField MailSecret = new DeclaredDtsField(1028, "MailSecret");
            public static readonly DeclaredDtsField Configuration = new DeclaredDtsField(1029, "Configuration");
        }

        private readonly MqCensusSessionCore _session;

        public int ID { get; set; }

        public ConfigurationItem(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Looks the record up on every read rather than keeping it, so it follows ID if ID is set
        /// after construction.
        /// </summary>
        public DtsRecord DtsRecord
        {
            get { return _session.Projects.Get(VNProject.ProjTemplate.Settings).Records.GetRecord(ID, false); }
        }
    }

    /// <summary>
    /// The settings of the install: records of the configuration project whose IDs are the
    /// Setting and Property values, each holding its value in [Value].
    /// </summary>
    public partial class ConfigurationItemManager
    {
        /// <summary>
        /// Each member's value is the record ID that holds that setting; for example,
        /// ACTION_EXEC_MODE reads record 201's [Value].
        /// </summary>
        public enum Setting
        {
            ACTION_EXEC_MODE = 201,
            DelayInMinutesDueToUserPositionImports = 202,
            Imap_ToggleRead = 203,
            IntegrationTidyCleaningLibrary = 204,
            MULTIPLE_EMPLOYMENTS_ENABLED = 205,
            SYSTEM_ENABLE_AZURE_AUTH = 206,
            SmtpClient_ProxyConfigurations = 207,
            UI_CONTEXT = 208
        }

        /// <summary>
        /// Properties use the same lookup as settings, only from records 301 and 302.
        /// </summary>
        public enum Property
        {
            EmailIntegrationConnectTimeout = 301,
            EmailIntegrationReadTimeout = 302
        }

        public enum ConfigurationItemType
        {
            Setting = 1,
            ScheduledTask = 2,
            NotificationConfiguration = 3,
            ImportRule = 4,
            MailIntegration = 5,
            Oauth2 = 6
        }

        private readonly MqCensusSessionCore _session;

        public ConfigurationItemManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Fetched again from the session on each use, so the manager keeps no project of its own.
        /// </summary>
        private VNProject Project
        {
            get { return _session.Projects.Get(VNProject.ProjTemplate.Settings); }
        }

        /// <summary>
        /// This lookup is shared by settings and properties: a missing record gives "", and an
        /// existing one gives its [Value] as text.
        /// </summary>
        private string ValueOf(int id)
        {
            DtsRecord record = Project.Records.GetRecord(id, false);
            return record == null ? "" : record.GetFieldValueS(ConfigurationItem.DtsFields.Value);
        }

        public string GetSettingValue(Setting setting)
        {
            return ValueOf((int)setting);
        }

        /// <summary>
        /// The [Value] text is converted with IfNullL, and a missing record goes through the same
        /// conversion starting from "".
        /// </summary>
        public int GetSettingValueL(Setting setting)
        {
            return ValueOf((int)setting).IfNullL();
        }

        /// <summary>
        /// Only a [Value] that converts to 1 counts as Yes; any other converted value gives No.
        /// </summary>
        public YesNo.Values GetSettingValueYN(Setting setting)
        {
            return ValueOf((int)setting).IfNullL() == 1 ? YesNo.Values.Yes : YesNo.Values.No;
        }

        /// <summary>
        /// A property's value; one value serves every project.
        /// </summary>
        public string GetPropertyValue(Property property, VNProject project)
        {
            return ValueOf((int)property);
        }

        public DtsRecord GetRecord(ConfigurationItemType type, int id)
        {
            return Project.Records.GetRecord(id, false);
        }

        public ConfigurationItem GetRecord(ConfigurationItem.RecordIDs id)
        {
            // Builds a wrapper without touching the store; the record is read only when its
            // DtsRecord property is used.
            return new ConfigurationItem(_session) { ID = (int)id };
        }

        public ScheduledTask GetScheduledTask(ConfigurationItem.RecordIDs id)
        {
            // The schedule reads its fields from the record with this ID in the settings project.
            return new ScheduledTask(Project, id);
        }
    }

    /// <summary>
    /// A schedule kept on a configuration record: [Enabled], [Interval_Minutes], [Last_Run], [Run_Now].
    /// </summary>
    public class ScheduledTask
    {
        public DtsRecord DtsRecord { get; private set; }

        public ScheduledTask(VNProject project, ConfigurationItem.RecordIDs id) : this(project, (int)id)
        {
        }

        public ScheduledTask(VNProject project, int recordID)
        {
            DtsRecord = new DtsRecord(project, recordID);
        }

        public YesNo.Values Enabled
        {
            // Only a stored 1 means Yes; any other value reads as No.
            get { return DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Enabled) == 1 ? YesNo.Values.Yes : YesNo.Values.No; }
        }

        public int IntervalMinutes
        {
            // Zero or less means there is no interval, and SetEnabledFromInterval then disables
            // the schedule.
            get { return DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Interval_Minutes); }
        }

        public bool RunNow
        {
            // Only 1 asks for a run; FinishRun writes 0 back once a run is recorded.
            get { return DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Run_Now) == 1; }
        }

        /// <summary>
        /// A schedule with an interval is enabled, one without is not.
        /// </summary>
        public void SetEnabledFromInterval()
        {
            // For example, an interval of 30 writes [Enabled] 1 and an interval of 0 writes 0. The
            // result takes effect through IsTimeToRun's Enabled check.
            Set(ConfigurationItem.DtsFields.Enabled, IntervalMinutes > 0 ? 1 : 0);
        }

        /// <summary>
        /// True when the run is asked for, or the schedule is enabled and its interval has passed
        /// since the last run.
        /// </summary>
        public bool IsTimeToRun()
        {
            // Run_Now is checked first, so a requested run goes ahead even when the schedule is
            // disabled or its interval has not passed.
            if (RunNow)
                return true;
            if (Enabled != YesNo.Values.Yes)
                return false;
            DateTime lastRun = DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.Last_Run);
            // For example, a last run at 09:00 with an interval of 60 is due from 10:00 on. Both
            // sides use local time, which is how FinishRun stores it.
            return lastRun.AddMinutes(IntervalMinutes) <= DateTime.Now;
        }

        /// <summary>
        /// Records the run and clears the run request.
        /// </summary>
        public void FinishRun()
        {
            FieldValueCollection values = new FieldValueCollection(DtsRecord.Project);
            // Both fields go in one Update call: the run stamp and the cleared request.
            values.Add(ConfigurationItem.DtsFields.Last_Run, DateTime.Now, "");
            values.Add(ConfigurationItem.DtsFields.Run_Now, 0, "");
            DtsRecord.Update(values);
        }

        /// <summary>
        /// Runs the task when it is time; a run that reports success is recorded.
        /// </summary>
        public bool ExecuteIfTimeToRun(Func<MqCensusSessionCore, bool> task)
        {
            if (!IsTimeToRun())
                return false;
            // The task gets the session of the project the record belongs to, not a session of its
            // own.
            bool done = task(DtsRecord.Project.Session);
            // A run that reports false leaves Last_Run and Run_Now as they were, so IsTimeToRun
            // stays true and the task is tried again on the next check.
            if (done)
                FinishRun();
            return done;
        }

        private void Set(Field field, object value)
        {
            FieldValueCollection values = new FieldValueCollection(DtsRecord.Project);
            values.Add(field, value, "");
            DtsRecord.Update(values);
        }
    }
}
