using System;
using System.Collections.Generic;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A value of one field, with the text shown for it.
    /// </summary>
    public class FieldValue
    {
        public Field Field { get; set; }
        public object Value { get; set; }
        public string DisplayValue { get; set; }

        public string ValueS
        {
            get { return Value.IfNull(); }
        }

        public int ValueL
        {
            get { return Value.IfNullL(); }
        }
    }

    /// <summary>
    /// Field values to read or write on records of one project.
    /// </summary>
    public class FieldValueCollection : List<FieldValue>
    {
        public VNProject Project { get; private set; }

        public FieldValueCollection(VNProject project)
        {
            Project = project;
        }

        public void Add(Field field, object value, string displayValue)
        {
            RemoveAll(v => v.Field.ID == field.ID);
            Add(new FieldValue { Field = field, Value = value, DisplayValue = displayValue });
        }

        public FieldValue Get(Field field)
        {
            return this.FirstOrDefault(v => v.Field.ID == field.ID) ?? new FieldValue { Field = field };
        }

        public string GetValueS(Field field)
        {
            return Get(field).ValueS;
        }
    }
}
