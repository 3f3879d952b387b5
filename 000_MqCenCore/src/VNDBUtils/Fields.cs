using System;
using System.Collections.Generic;
using System.Data;
using MqCenCore;

namespace VNDBUtils
{
    /// <summary>
    /// A field of a project: a column of [tblDts] in the project's main datastore.
    /// </summary>
    public partial class Field
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Caption { get; set; }
        public int FieldType { get; set; }
        public string ChoiceTable { get; set; }
        public VNDataStore.DataStoreType ChoiceTable_DSType { get; set; }
    }

    /// <summary>
    /// A field that the code names; its ID is unique across the product.
    /// </summary>
    public class DeclaredDtsField : Field
    {
        private static readonly Dictionary<int, DeclaredDtsField> _declared = new Dictionary<int, DeclaredDtsField>();

        public DeclaredDtsField(int id, string name)
        {
            ID = id;
            Name = name;
            Caption = name.Replace('_', ' ');
            lock (_declared)
                _declared[id] = this;
        }

        public static DeclaredDtsField Find(int id)
        {
            lock (_declared)
                return _declared.TryGetValue(id, out DeclaredDtsField field) ? field : null;
        }
    }

    /// <summary>
    /// The fields of a project: the rows of [tblFields] in its main datastore, then the declared fields.
    /// </summary>
    public partial class FieldCollection
    {
        private readonly VNProject _project;
        private Dictionary<int, Field> _fields;

        public FieldCollection(VNProject project)
        {
            _project = project;
        }

        private Dictionary<int, Field> Loaded
        {
            get
            {
                if (_fields == null)
                {
                    Dictionary<int, Field> fields = new Dictionary<int, Field>();
                    foreach (DataRow row in _project.DataStore(VNDataStore.DataStoreType.main).ExecuteQuery("SELECT * FROM [tblFields]").Tables[0].Rows)
                    {
                        Field f = new Field { ID = row.GetL("nID"), Name = VNDataRow.Get(row, "Name"), Caption = VNDataRow.Get(row, "Caption"), FieldType = row.GetL("FieldType"), ChoiceTable = VNDataRow.Get(row, "ChoiceTable"), ChoiceTable_DSType = (VNDataStore.DataStoreType)row.GetL("ChoiceTable_DSType") };
                        if (f.Caption == "")
                            f.Caption = f.Name;
                        fields[f.ID] = f;
                    }
                    _fields = fields;
                }
                return _fields;
            }
        }

        public bool Exists(int id)
        {
            return GetField(id) != null;
        }

        public Field GetField(int id)
        {
            return Loaded.TryGetValue(id, out Field field) ? field : DeclaredDtsField.Find(id);
        }

        public Field GetField(Field field)
        {
            return GetField(field.ID) ?? field;
        }
    }
}
