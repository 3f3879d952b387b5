using System;
using MqCenCore;

namespace VNDBUtils
{
    /// <summary>
    /// The table of choices of a field: a table in one of the project's datastores.
    /// </summary>
    public class ChoiceTable
    {
        public string Name { get; private set; }
        public VNDataStore ChoicesDataStore { get; private set; }

        public ChoiceTable(Field field, VNDataStoreCollection dataStores) : this(field.ChoiceTable, field.ChoiceTable_DSType, dataStores)
        {
        }

        public ChoiceTable(string name, VNDataStore.DataStoreType type, VNDataStoreCollection dataStores)
        {
            Name = name.IfNull();
            ChoicesDataStore = dataStores[type];
        }

        /// <summary>
        /// True when the datastore has a table of this name.
        /// </summary>
        public bool Exists()
        {
            return !Name.Contains("]") && ChoicesDataStore.ExecuteScalar("SELECT COUNT(*) FROM [sqlite_master] WHERE [type] IN ('table', 'view') AND [name] = @p0 COLLATE NOCASE", Name).IfNullL() > 0;
        }
    }

    /// <summary>
    /// The datastores of a project by type.
    /// </summary>
    public class VNDataStoreCollection
    {
        private readonly VNProject _project;

        public VNDataStoreCollection(VNProject project)
        {
            _project = project;
        }

        public VNDataStore this[VNDataStore.DataStoreType type]
        {
            get { return _project.DataStore(type); }
        }
    }

    /// <summary>
    /// A statement made for the caller to run.
    /// </summary>
    public class SQLStatement
    {
        private readonly string _sql;

        public SQLStatement(string sql)
        {
            _sql = sql;
        }

        public string GetSQL()
        {
            return _sql;
        }
    }

    public partial class FieldCollection
    {
        /// <summary>
        /// The field with this ID (field IDs are global); when it is required and there is none, an ArgumentException.
        /// </summary>
        public Field GetField(int gid, bool required)
        {
            Field field = GetField(gid);
            if (field == null && required)
                throw new ArgumentException("Project " + _project.Name + " has no field " + gid);
            return field;
        }
    }

    public partial class DtsRecordCollection
    {
        /// <summary>
        /// The first record whose field holds this address (case and a closing slash aside); 0 when none does.
        /// </summary>
        public int GetIDFromURL(string url, Field field)
        {
            return Store.ExecuteScalar("SELECT [nID] FROM [tblDts] WHERE RTRIM(LOWER([" + field.Name + "]), '/') = @p0 ORDER BY [nID] LIMIT 1", url.IfNull().Trim().TrimEnd('/').ToLowerInvariant()).IfNullL();
        }
    }
}
