using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqCenCore;

namespace VNDBUtils
{
    /// <summary>
    /// A record of a project: a row of [tblDts] in its main datastore, keyed by [nID].
    /// </summary>
    public partial class DtsRecord
    {
        public VNProject Project { get; private set; }
        public int ID { get; private set; }

        public DtsRecord(VNProject project, int id)
        {
            Project = project;
            ID = id;
        }

        public object GetFieldValue(int fieldID)
        {
            return GetFieldValue(Project.Fields.GetField(fieldID));
        }

        public object GetFieldValue(Field field)
        {
            object value = Project.DataStore(VNDataStore.DataStoreType.main).ExecuteScalar("SELECT [" + field.Name + "] FROM [tblDts] WHERE [nID] = @p0", ID);
            return value is DBNull ? null : value;
        }

        public string GetFieldValueS(int fieldID)
        {
            return GetFieldValue(fieldID).IfNull();
        }

        public string GetFieldValueS(Field field)
        {
            return GetFieldValue(field).IfNull();
        }

        public int GetFieldValueL(int fieldID)
        {
            return GetFieldValue(fieldID).IfNullL();
        }

        public int GetFieldValueL(Field field)
        {
            return GetFieldValue(field).IfNullL();
        }

        public DateTime GetFieldValueD(Field field)
        {
            object value = GetFieldValue(field);
            return value is DateTime d ? d : DateTime.TryParse(value.IfNull(), out DateTime parsed) ? parsed : DateTime.MinValue;
        }

        public FieldValueCollection GetFieldValues(params int[] fieldIDs)
        {
            return GetFieldValues(fieldIDs.Select(id => Project.Fields.GetField(id)).ToArray());
        }

        public FieldValueCollection GetFieldValues(params Field[] fields)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            DataTable table = Project.DataStore(VNDataStore.DataStoreType.main).ExecuteQuery("SELECT " + string.Join(", ", fields.Select(f => "[" + f.Name + "]")) + " FROM [tblDts] WHERE [nID] = @p0", ID).Tables[0];
            foreach (Field f in fields)
                values.Add(f, table.Rows.Count > 0 && table.Rows[0][f.Name] != DBNull.Value ? table.Rows[0][f.Name] : null, "");
            return values;
        }

        public bool Update(FieldValueCollection values)
        {
            return Project.Records.Update(new[] { ID }, values);
        }

        /// <summary>
        /// Updates the record; the flag is kept for the callers' form and changes nothing here.
        /// </summary>
        public bool Update(FieldValueCollection values, bool flag)
        {
            return Update(values);
        }
    }

    /// <summary>
    /// The records of a project.
    /// </summary>
    public partial class DtsRecordCollection
    {
        private readonly VNProject _project;

        public DtsRecordCollection(VNProject project)
        {
            _project = project;
        }

        private VNDataStore Store
        {
            get { return _project.DataStore(VNDataStore.DataStoreType.main); }
        }

        /// <summary>
        /// The record with this ID, or null when there is none.
        /// </summary>
        public DtsRecord GetRecord(int id, bool flag)
        {
            return Store.ExecuteScalar("SELECT [nID] FROM [tblDts] WHERE [nID] = @p0", id) == null ? null : new DtsRecord(_project, id);
        }

        public int[] GetIDs(SQLStatementBuilder ssb)
        {
            SQLWhereCondition where = ssb.WhereCondition;
            return Store.Execute_GetIDs("SELECT [nID] FROM [tblDts]" + (where.Sql == "" ? "" : " WHERE " + where.Sql), where.Args);
        }

        /// <summary>
        /// The named columns of the records that the condition selects.
        /// </summary>
        public DataTable Get(string where, params string[] fields)
        {
            string columns = fields.Length == 0 ? "*" : string.Join(", ", fields.Select(f => "[" + f + "]"));
            return Store.ExecuteQuery("SELECT " + columns + " FROM [tblDts]" + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where)).Tables[0];
        }

        /// <summary>
        /// Creates a record from the values and gives its ID.
        /// </summary>
        public int Add(FieldValueCollection values)
        {
            if (values.Count == 0)
                return Store.Insert("INSERT INTO [tblDts] DEFAULT VALUES");
            return Store.Insert("INSERT INTO [tblDts] (" + string.Join(", ", values.Select(v => "[" + v.Field.Name + "]")) + ") VALUES (" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", values.Select(v => v.Value).ToArray());
        }

        public bool Update(int[] ids, FieldValueCollection values)
        {
            if (ids == null || ids.Length == 0 || values.Count == 0)
                return false;
            List<object> args = values.Select(v => v.Value).ToList();
            string set = string.Join(", ", values.Select((v, i) => "[" + v.Field.Name + "] = @p" + i));
            string idList = string.Join(", ", ids.Select((id, i) => "@p" + (args.Count + i)));
            args.AddRange(ids.Cast<object>());
            return Store.Execute("UPDATE [tblDts] SET " + set + " WHERE [nID] IN (" + idList + ")", args.ToArray()) > 0;
        }

        public bool Delete(int id)
        {
            return Store.Execute("DELETE FROM [tblDts] WHERE [nID] = @p0", id) > 0;
        }
    }
}
