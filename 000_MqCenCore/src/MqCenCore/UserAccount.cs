using System;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A project as the callers that need no more than that name it.
    /// </summary>
    public abstract class Project
    {
    }

    public partial class VNProject : Project
    {
    }

    /// <summary>
    /// A user account: a record of the users project (users.db). The groups a user is in are the
    /// rows of [tblUserGroups] there.
    /// </summary>
    public partial class UserAccount
    {
        public enum CategoryEnum
        {
            Student = 1,
            Teacher = 2,
            Staff = 3,
            Faculty = 4
        }

        public enum State
        {
            Active = 1,
            Inactive = 2
        }

        /// <summary>
        /// The fields of user accounts (IDs 2000-2199). [Location] holds a location ID, [Organization] an organization ID.
        /// </summary>
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(2000, "nID");
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(2001, "Name");
            public static readonly DeclaredDtsField First_Name = new DeclaredDtsField(2002, "First_Name");
            public static readonly DeclaredDtsField Last_Name = new DeclaredDtsField(2003, "Last_Name");
            public static readonly DeclaredDtsField Email = new DeclaredDtsField(2004, "Email");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(2005, "Location");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(2006, "Organization");
            public static readonly DeclaredDtsField Category = new DeclaredDtsField(2007, "Category");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(2008, "ExternalID");
            public static readonly DeclaredDtsField ExternalID_PowerSchool = new DeclaredDtsField(2009, "ExternalID_PowerSchool");
            public static readonly DeclaredDtsField Homeroom_Teacher = new DeclaredDtsField(2010, "Homeroom_Teacher");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(2011, "Last_Imported_Date");
            public static readonly DeclaredDtsField Needs_Attention_Not_Seen_Recently = new DeclaredDtsField(2012, "Needs_Attention_Not_Seen_Recently");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(2013, "State");
        }

        private readonly MqCensusSessionCore _session;

        public int ID { get; private set; }

        public UserAccount(MqCensusSessionCore session, int id)
        {
            _session = session;
            ID = id;
        }

        public DtsRecord DtsRecord
        {
            get { return new DtsRecord(_session.Projects.GetUsersProject(), ID); }
        }

        public string Name
        {
            get { return DtsRecord.GetFieldValueS(DtsFields.Name); }
        }
    }

    /// <summary>
    /// The values a new account is made from.
    /// </summary>
    public class UserAccountBase
    {
        public string Name { get; set; }
        public string ExternalID_PowerSchool { get; set; }
    }

    public class UserGroup
    {
        public string Name { get; private set; }

        public UserGroup(string name)
        {
            Name = name;
        }

        public static class BuiltinGroups
        {
            public static readonly UserGroup Students = new UserGroup("Students");
            public static readonly UserGroup Teachers = new UserGroup("Teachers");
        }
    }

    /// <summary>
    /// The user accounts of a session.
    /// </summary>
    public partial class UserAccountCollection
    {
        private readonly MqCensusSessionCore _session;

        public UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The first user whose three named fields have these values, or null.
        /// </summary>
        public UserAccount FindFirst(string field1, string value1, string field2, int value2, string field3, int value3)
        {
            SQLStatementBuilder ssb = new SQLStatementBuilder();
            ssb.AddCondition(field1, value1);
            ssb.AddCondition(field2, value2);
            ssb.AddCondition(field3, value3);
            int[] ids = _session.Projects.GetUsersProject().Records.GetIDs(ssb);
            return ids.Length == 0 ? null : new UserAccount(_session, ids[0]);
        }
    }

    /// <summary>
    /// An organization: a row of [tblOrganizations] in the census database.
    /// </summary>
    public partial class OrganizationAccount
    {
        public int ID { get; private set; }

        public OrganizationAccount(MqCensusSessionCore session, int id)
        {
            ID = id;
        }
    }

    /// <summary>
    /// The organizations of a session.
    /// </summary>
    public partial class OrganizationCollection
    {
        private readonly MqCensusSessionCore _session;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool Exists(string name)
        {
            return Get(name) != null;
        }

        /// <summary>
        /// The organization of that name (case ignored), or null.
        /// </summary>
        public OrganizationAccount Get(string name)
        {
            return Find("[Name] = @p0 COLLATE NOCASE", name);
        }

        public OrganizationAccount FindWithExternalID_Powerschool(string externalID)
        {
            return Find("[ExternalID_PowerSchool] = @p0", externalID);
        }

        /// <summary>
        /// Adds an organization and gives its ID.
        /// </summary>
        public int Create(UserAccountBase organization)
        {
            return _session.Census.Insert("INSERT INTO [tblOrganizations] ([Name], [ExternalID_PowerSchool]) VALUES (@p0, @p1)", organization.Name, organization.ExternalID_PowerSchool);
        }

        private OrganizationAccount Find(string where, string value)
        {
            object id = _session.Census.ExecuteScalar("SELECT [nID] FROM [tblOrganizations] WHERE " + where + " ORDER BY [nID]", value);
            return id == null ? null : new OrganizationAccount(_session, Convert.ToInt32(id));
        }
    }
}
