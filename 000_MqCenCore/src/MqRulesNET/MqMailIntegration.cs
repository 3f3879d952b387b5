using System;
using System.Collections.Generic;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;
using F = MqCenCore.ConfigurationItem.DtsFields;

namespace MqRulesNET
{
    /// <summary>
    /// A mailbox whose mail is posted to a project: a configuration record with Item_Type
    /// MailIntegration. The values are read when the object is made.
    /// </summary>
    public class MqMailIntegration
    {
        private readonly DtsRecord _record;

        public MqMailIntegration(MqCensusSessionCore session, DtsRecord record)
        {
            _record = record;
            FieldValueCollection values = record.GetFieldValues(F.Name, F.EMailAddress, F.Mailbox, F.Password, F.HostName, F.Port, F.Enabled, F.Project, F.LastProcessedEmailUID, F.ConfigurationItemID);
            Name = values.GetValueS(F.Name);
            EMailAddress = values.GetValueS(F.EMailAddress);
            Mailbox = values.GetValueS(F.Mailbox);
            Password = MqCenUtils.Decrypt(values.GetValueS(F.Password));
            Hostname = values.GetValueS(F.HostName);
            Port = values.Get(F.Port).ValueL;
            Enabled = values.Get(F.Enabled).ValueL == 1;
            LastProcessedEmailUID = values.GetValueS(F.LastProcessedEmailUID);
            ConfigurationItemID = values.Get(F.ConfigurationItemID).ValueL;
            TimeStamp = record.GetFieldValueD(F.TimeStamp);
            Project = session.Projects.Get(values.Get(F.Project).ValueL);
        }

        /// <summary>
        /// The OAuth2 configuration record the mailbox signs in with; 0 when it signs in with its password.
        /// </summary>
        public int ConfigurationItemID { get; private set; }

        public int ID
        {
            get { return _record.ID; }
        }

        public string Name { get; private set; }
        public string EMailAddress { get; private set; }
        public string Mailbox { get; private set; }
        public string Password { get; private set; }
        public string Hostname { get; private set; }
        public int Port { get; private set; }
        public bool Enabled { get; private set; }
        public VNProject Project { get; private set; }
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// The UID of the last message posted; the next pass starts after it.
        /// </summary>
        public string LastProcessedEmailUID { get; private set; }

        public void SetLastProcessedEmailUID(string uid)
        {
            Save(F.LastProcessedEmailUID, uid);
            LastProcessedEmailUID = uid;
        }

        /// <summary>
        /// Adds the UID to the record's list of messages that could not be read.
        /// </summary>
        public void MarkRecentlySeenEmailAsFailed(string uid)
        {
            string failed = _record.GetFieldValueS(F.Failed_Email_UIDs);
            Save(F.Failed_Email_UIDs, failed == "" ? uid : failed + "," + uid);
            MqEventLog.LogWarning("Message " + uid + " of mailbox " + Mailbox + " is marked as failed.");
        }

        private void Save(Field field, string value)
        {
            FieldValueCollection values = new FieldValueCollection(_record.Project);
            values.Add(field, value, "");
            _record.Update(values);
        }
    }

    /// <summary>
    /// Mail integrations keyed by their configuration record ID.
    /// </summary>
    public class MqMailIntegrationCollection
    {
        private readonly SortedDictionary<int, MqMailIntegration> _items = new SortedDictionary<int, MqMailIntegration>();

        internal void Add(MqMailIntegration integration)
        {
            _items[integration.ID] = integration;
        }

        public Array Keys
        {
            get { return _items.Keys.ToArray(); }
        }

        public object GetItem(int id)
        {
            return _items.TryGetValue(id, out MqMailIntegration integration) ? integration : null;
        }

        internal IEnumerable<MqMailIntegration> Items
        {
            get { return _items.Values; }
        }
    }

    /// <summary>
    /// The mail integrations that post to one project.
    /// </summary>
    public class MqMailIntegrationManager
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _project;

        public MqMailIntegrationManager(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        public MqMailIntegrationCollection GetMailIntegrations()
        {
            VNProject config = _session.Projects.Get(VNProject.ProjTemplate.Configurations);
            SQLStatementBuilder ssb = new SQLStatementBuilder();
            ssb.AddCondition(F.Item_Type.Name, (int)ConfigurationItemManager.ConfigurationItemType.MailIntegration);
            ssb.AddCondition(F.Project.Name, _project.ID);
            MqMailIntegrationCollection integrations = new MqMailIntegrationCollection();
            foreach (int id in config.Records.GetIDs(ssb))
            {
                integrations.Add(new MqMailIntegration(_session, new DtsRecord(config, id)));
            }
            return integrations;
        }

        /// <summary>
        /// The integration of the project with this e-mail address (exact match), or null.
        /// </summary>
        public MqMailIntegration GetMailIntegration(string address)
        {
            return GetMailIntegrations().Items.FirstOrDefault(i => i.EMailAddress == address);
        }
    }
}
