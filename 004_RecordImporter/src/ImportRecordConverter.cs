using System.Collections.Generic;
using System.Data;
using System.Reflection;
using MqCenCore;

namespace RecordImporter.Enums
{
    public enum PropertyValueType
    {
        Unknown = 0,
        StringType = 1,
        IntegerType = 2,
        DateTimeType = 3,
        CollectionType = 4
    }
}

namespace RecordImporter
{
    /// <summary>
    /// A converter that ImportToDataTableConverter lets take part in building the import table.
    /// </summary>
    public interface IImportRecordConverter
    {
        /// <summary>
        /// Object properties are flattened into dotted columns.
        /// </summary>
        bool ConvertPropertiesInLowerLevels { get; }

        /// <summary>
        /// The mappings the converter needs, added to the rule's and given a column each.
        /// </summary>
        List<MappedField> RequiredMappedFields { get; }

        /// <summary>
        /// False leaves the source object out of the table.
        /// </summary>
        bool ValidateAddDataRow<T>(T source);

        /// <summary>
        /// True when the converter has filled the property's column itself.
        /// </summary>
        bool ConvertSourceValueToDataRowColumn<T>(DataRow row, PropertyInfo property, T source);

        void ConvertMappedDataRowColumn(DataColumn column, MappedDataRow row, MappedField mappedField);
    }

    /// <summary>
    /// A row of an import table with the mappings that name its columns.
    /// </summary>
    public class MappedDataRow
    {
        public List<MappedField> MappedFields { get; private set; }
        public DataRow Row { get; private set; }

        public MappedDataRow(List<MappedField> mappedFields, DataRow row)
        {
            MappedFields = mappedFields;
            Row = row;
        }
    }
}
