using System;
using System.Data;
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        public VNLocationCollection Locations
        {
            get { return new VNLocationCollection(this); }
        }

        public UserAccountCollection UserAccounts
        {
            get { return new UserAccountCollection(this); }
        }
    }

    public class Role
    {
        public enum Status
        {
            Active = 1
        }
    }

    /// <summary>
    /// A location: a row of [tblLocations] in the census database. A school sits under its city, a
    /// city under its country ([ParentID]).
    /// </summary>
    public class VNLocation
    {
        public enum LevelEnum
        {
            Country = 1,
            City = 2,
            School = 3
        }

        /// <summary>
        /// Stands between the names of a full name, e.g. "USA &gt; Springfield &gt; Lincoln High".
        /// </summary>
        public const string SEPARATOR = " > ";

        private readonly MqCensusSessionCore _session;

        public int ID { get; private set; }
        public string ShortName { get; set; }
        public LevelEnum Level { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public Role.Status Status { get; set; }
        public int ParentID { get; private set; }

        /// <summary>
        /// Reads the location with this ID; ID 0 (or one not found) gives a new location, with ID 0 until Add.
        /// </summary>
        public VNLocation(MqCensusSessionCore session, int id)
        {
            _session = session;
            DataTable table = session.Census.ExecuteQuery("SELECT * FROM [tblLocations] WHERE [nID] = @p0", id).Tables[0];
            if (table.Rows.Count == 0)
                return;
            DataRow row = table.Rows[0];
            ID = id;
            ShortName = VNDataRow.Get(row, "ShortName");
            Level = (LevelEnum)row.GetL("Level");
            Country = VNDataRow.Get(row, "Country");
            City = VNDataRow.Get(row, "City");
            Status = (Role.Status)row.GetL("Status");
            ParentID = row.GetL("ParentID");
        }

        public void SetParentID(int parentID)
        {
            ParentID = parentID;
        }

        /// <summary>
        /// Adds the location and gives its new ID.
        /// </summary>
        public int Add()
        {
            ID = _session.Census.Insert("INSERT INTO [tblLocations] ([ShortName], [Level], [Country], [City], [Status], [ParentID]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                ShortName, (int)Level, Country, City, (int)Status, ParentID);
            return ID;
        }

        /// <summary>
        /// The names of this location and its parents, top first, joined by SEPARATOR: at most levels names.
        /// </summary>
        public string ResolveFullName(int levels)
        {
            string name = ShortName;
            VNLocation loc = this;
            for (int i = 1; i < levels && loc.ParentID > 0; i++)
            {
                loc = new VNLocation(_session, loc.ParentID);
                name = loc.ShortName + SEPARATOR + name;
            }
            return name;
        }
    }

    /// <summary>
    /// The locations of a session.
    /// </summary>
    public partial class VNLocationCollection
    {
        private readonly MqCensusSessionCore _session;

        public VNLocationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public VNLocation Get(int id)
        {
            VNLocation location = new VNLocation(_session, id);
            return location.ID > 0 ? location : null;
        }

        /// <summary>
        /// The first location with this name or full name (the last names of it, e.g. "Springfield &gt; Lincoln High"), case ignored; null when there is none.
        /// </summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            string[] names = Names(key);
            return _session.Census.Execute_GetIDs("SELECT [nID] FROM [tblLocations] WHERE [ShortName] = @p0 COLLATE NOCASE ORDER BY [nID]", names.Last())
                .Select(id => new VNLocation(_session, id))
                .FirstOrDefault(l => string.Equals(l.ResolveFullName(names.Length), string.Join(VNLocation.SEPARATOR, names), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds the location a name stands for. A plain name is looked for at any level (under parent when
        /// one is given) and gives null when it is not found. A full name ("Country &gt; City &gt; School") is
        /// followed level by level from the top (or from parent), and the levels not found are created.
        /// field is the field the location is for; activeOnly leaves out locations that are not active.
        /// </summary>
        public VNLocation FindMatchOrCreateInLevel(string name, VNLocation parent, Field field, bool activeOnly = false)
        {
            string[] names = Names(name);
            if (names.Length == 1)
                return Find(names[0], parent == null ? (int?)null : parent.ID, activeOnly);
            VNLocation location = parent;
            for (int i = 0; i < names.Length; i++)
            {
                int parentID = location == null ? 0 : location.ID;
                VNLocation next = Find(names[i], parentID, activeOnly);
                if (next == null)
                {
                    next = new VNLocation(_session, 0) { ShortName = names[i], Level = (VNLocation.LevelEnum)((parent == null ? 0 : (int)parent.Level) + i + 1), Country = i > 0 ? names[0] : "", City = i > 1 ? names[1] : "", Status = Role.Status.Active };
                    next.SetParentID(parentID);
                    next.Add();
                    MqEventLog.LogInformation("Location " + next.ResolveFullName(i + 1) + " created for " + field.Caption);
                }
                location = next;
            }
            return location;
        }

        private VNLocation Find(string name, int? parentID, bool activeOnly)
        {
            string sql = "SELECT [nID] FROM [tblLocations] WHERE [ShortName] = @p0 COLLATE NOCASE" + (parentID == null ? "" : " AND IFNULL([ParentID], 0) = @p1")
                + (activeOnly ? " AND [Status] = " + (int)Role.Status.Active : "") + " ORDER BY [nID]";
            int[] ids = _session.Census.Execute_GetIDs(sql, parentID == null ? new object[] { name } : new object[] { name, parentID.Value });
            return ids.Length == 0 ? null : new VNLocation(_session, ids[0]);
        }

        private static string[] Names(string name)
        {
            return name.Split(new[] { VNLocation.SEPARATOR.Trim() }, StringSplitOptions.None).Select(n => n.Trim()).ToArray();
        }
    }
}
