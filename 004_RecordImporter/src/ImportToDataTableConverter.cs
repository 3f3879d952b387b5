/*
 * Turns a list of objects into a DataTable of string columns by reflection, then lets an optional
 * IImportRecordConverter rewrite the rows. Convert first adds the converter's required mapped
 * fields to the import rule. It then builds the columns from the first object's properties,
 * flattening nested reference-typed properties into dotted names when
 * ConvertPropertiesInLowerLevels is set, and loads one row per accepted object up to the rule's
 * MaximumItems. Finally it passes every cell through the converter. The converter is consulted to
 * accept or reject each object, to fill a property's cell itself, and to convert each column
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;

using MqUtilsNET;
using MqCenCore;
using VNDBUtils;
using RecordImporter.Enums;

namespace RecordImporter
{
    public class ImportToDataTableConverter
    {
        /// <summary>
        /// Created in the constructor and never cleared, so rows from successive Convert calls
        /// accumulate in the same table.
        /// </summary>
        private DataTable _dataTable;

        public IImportRecordConverter CustomConverter { get; set; }
        /// <summary>
        /// The column builder and the row loader both read this flag, and they must see the same
        /// value for the dotted column names to line up.
        /// </summary>
        public bool ConvertPropertiesInLowerLevels;

        /// <summary>
        /// Without a converter, flattening starts off; with one, it starts from the converter's own
        /// ConvertPropertiesInLowerLevels.
        /// </summary>
        public ImportToDataTableConverter(IImportRecordConverter converter = null)
        {
            _dataTable = new DataTable();
            var convertPropertiesInLowerLevels = false;
            if (converter != null)
            {
                CustomConverter = converter;
                convertPropertiesInLowerLevels = CustomConverter.ConvertPropertiesInLowerLevels;
            }
            ConvertPropertiesInLowerLevels = convertPropertiesInLowerLevels;
        }

        /// <summary>
        /// Item 0 alone fixes the columns, so an empty list throws at that index; the error is
        /// logged and the table is returned as it was. Every exception is logged, and the table is
        /// returned regardless.
        /// </summary>
        public DataTable Convert<T>(IList<T> sourceCollectionObjects, ImportRule impRule)
        {
            try
            {
                // A limit of 0 or less means no limit, as the check inside the loop shows.
                var limit = impRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);
                // Must run before ConvertDataRows so that every column the converter requires has
                // a mapping. It adds to the caller's rule object.
                AddMappedFieldsFromConverter(impRule);

                // Use the first record to determine the columns required for the data table.
                var objPropertyInfos = sourceCollectionObjects[0].GetType().GetProperties();
                // The returned array is the one passed in, so objPropertyInfos still holds the
                // top-level properties.
                objPropertyInfos = CreateDataTableStructure(_dataTable, objPropertyInfos, "");
                // count starts at 1 and grows only for accepted rows, so the loop stops once
                // limit rows are added (count passes the limit). Rejected objects do not count
                // toward the limit.
                var count = 1;
                foreach (var rec in sourceCollectionObjects)
                {
                    // The JSON dump of each object is produced only when the log level is exactly
                    // 191.
                    if (MqEventLog.CurrentLogLevel == 191)
                    {
                        string objJSON_Item = VNString.JSON_Serialize(rec);
                        MqEventLog.LogInformation("Converting source object:\n" + objJSON_Item + "\nto a data row.");
                    }
                    if (CustomConverter == null || CustomConverter.ValidateAddDataRow(rec))
                    {
                        var row = _dataTable.NewRow();
                        DataRow_LoadPropertyValues(row, objPropertyInfos, rec, "");

                        MqEventLog.LogInformation("Converted source object " + count + " to a data row.");
                        _dataTable.Rows.Add(row);
                        count ++;
                    }
                    // Example with limit 2: objects one and two are added, count reaches 3, 3 > 2,
                    // and the loop ends.
                    if (count > limit && limit > 0)
                    {
                        MqEventLog.LogInformation("Exiting the import because there's a limit of " + limit, MqEventLog.EventLogLevel.Critical);
                        break;
                    }
                }

                // Runs after all rows are loaded, so column conversions see complete rows. It does
                // nothing without a custom converter.
                ConvertDataRows(_dataTable, impRule);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return _dataTable;
        }

        /// <summary>
        /// value must not be null. Int32, DateTime and String are recognized exactly; other primitives
        /// (long, bool, ...) and decimal count as String, and the rest falls through to Unknown
        /// unless IsList matches first.
        /// </summary>
        public static PropertyValueType GetValueType(object value)
        {
            var type = value.GetType();
            if (value.IsList())
            {
                return PropertyValueType.CollectionType;
            }
            if (type == typeof(DateTime))
            {
                return PropertyValueType.DateTimeType;
            }
            if (type == typeof(Int32))
            {
                return PropertyValueType.IntegerType;
            }
            if (type == typeof(String) || type.IsPrimitive || type == typeof(decimal))
            {
                return PropertyValueType.StringType;
            }
            return PropertyValueType.Unknown;
        }
        /// <summary>
        /// sourceObj stays the top-level object through recursion; only parentName grows, and
        /// GetPropValue resolves the dotted path from that root. Example: Name inside scoring_type
        /// is read as scoring_type.Name and written to the column of that name.
        /// </summary>
        private void DataRow_LoadPropertyValues<T>(DataRow row, PropertyInfo[] props, T sourceObj, string parentName)
        {
            foreach (var prop in props)
            {
                // Check the custom converter prior to doing the conversion normally.
                var processed = false;
                if (CustomConverter != null)
                {
                    // A true return means the converter filled the cell itself. The default
                    // handling, including recursion into nested types, is then skipped for this
                    // property.
                    processed = CustomConverter.ConvertSourceValueToDataRowColumn(row, prop, sourceObj);
                }

                if (!processed)
                {
                    // If the property is a complex type, iterate recursively.
                    if (prop.PropertyType != typeof(string) && !prop.PropertyType.IsValueType && ConvertPropertiesInLowerLevels == true)
                    {
                        var lvl2Props = prop.PropertyType.GetProperties();
                        if (lvl2Props != null)
                        {
                            var lvl2ParentName = prop.Name;
                            if (parentName != "")
                            {
                                lvl2ParentName = parentName + "." + lvl2ParentName;
                            }
                            DataRow_LoadPropertyValues(row, lvl2Props, sourceObj, lvl2ParentName);
                        }
                        continue;
                    }

                    // Process a single property value.
                    var propName = prop.Name;
                    MqEventLog.LogInformation("Converting property " + propName + " normally.");

                    // Get the current property's value.
                    if (parentName != "")
                    {
                        propName = parentName + "." + propName;
                    }

                    // A property with no matching column is skipped, leaving only a log entry.
                    if (FieldExists(row, propName))
                    {
                        var valObj = ObjectPropertiesCollection.GetPropValue(propName, sourceObj);

                        if (valObj != null)
                        {
                            // Convert the property to the needed type.
                            var propType = GetValueType(valObj);
                            switch (propType)
                            {
                                case PropertyValueType.CollectionType:
                                    // With flattening off, collection-valued properties end here
                                    // and the cell gets FirstInCollection's result.
                                    row[propName] = sourceObj.
                                        FirstInCollection(prop, valObj);
                                    break;
                                case PropertyValueType.DateTimeType:
                                    // Dates are stored as text in the current culture's short date
                                    // format, so the time of day is dropped.
                                    row[propName] = ((DateTime)valObj).ToShortDateString();
                                    break;

                                case PropertyValueType.IntegerType:
                                    row[propName] = (int)valObj;
                                    break;

                                case PropertyValueType.StringType:
                                    row[propName] = valObj.ToString();
                                    break;

                                // An unknown value leaves the cell at its new-row default of
                                // DBNull.
                                case PropertyValueType.Unknown:
                                    MqEventLog.LogInformation(propName + " is type unknown.", MqEventLog.EventLogLevel.Warning);
                                    break;
                            }

                        }
                        else if (FieldExists(row, propName))
                        {
                            // A null property value is written as an empty string rather than left
                            // as DBNull.
                            row[propName] = string.Empty;
                        }
                        MqEventLog.LogInformation("Property " + propName + " converted to: " + VNDataRow.Get(row, propName));
                    }
                    else
                    {
                        MqEventLog.LogInformation(propName + " does not exist in the data table.");
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from the lookup counts as the column being absent.
        /// </summary>
        private bool FieldExists(DataRow row, string fieldName)
        {
            var exists = false;
            try
            {
                if (row.Table.Columns.Contains(fieldName))
                {
                    exists = true;
                }
            }
            catch (Exception)
            {
                exists = false;
            }
            return exists;
        }

        // The source objects may be requently nested objects.
        // The target data table structure may be relatively flat.
        //      Thus...perform a top level depth search for any object properties and build the data table appropriately.
        //      For example: Build a data structure for the scoring_type flattened...
        private PropertyInfo[] CreateDataTableStructure(DataTable dataTable, PropertyInfo[] props, string parentName)
        {
            if (props != null)
            {
                MqEventLog.LogInformation("Creating data table based on " + props.Count() + " object properties ");

                // Add an SID which will be used as a data link.
                var col = new DataColumn("tSID");
                col.DataType = typeof(string);
                if (!dataTable.Columns.Contains(col.ColumnName))
                {
                    dataTable.Columns.Add(col);
                }

                // Add the required columns for the specified properties.
                foreach (var prop in props)
                {
                    MqEventLog.LogInformation("Processing property: " + prop.Name + ", Type: " + prop.PropertyType.ToString());

                    // The grouping_type,scoring_type,pricing_tool_type are each compound objects in Census v202cc.
                    // Product_type is a weird, audit_info also?
                    if (prop.PropertyType != typeof(string) && !prop.PropertyType.IsValueType && ConvertPropertiesInLowerLevels == true)
                    {
                        // It'll be processed recursively.
                        var lvl2Props = prop.PropertyType.GetProperties();
                        // A nested type with no public properties produces no column at all.
                        if (lvl2Props != null && lvl2Props.Length != 0)
                        {
                            var lvl2ParentName = prop.Name;
                            if (parentName != "")
                            {
                                lvl2ParentName = parentName + "." + lvl2ParentName;
                            }
                            lvl2Props = CreateDataTableStructure(dataTable, lvl2Props, lvl2ParentName);
                        }
                    }
                    else
                    {
                        var propName = prop.Name;
                        if (parentName != "")
                        {
                            propName = parentName + "." + propName;
                        }
                        AddColumn(dataTable, propName);
                    }
                }

                // Add any fields required by a custom converter.
                if (CustomConverter != null && CustomConverter.RequiredMappedFields != null)
                {
                    foreach (var mappFld in CustomConverter.RequiredMappedFields)
                    {
                        AddColumn(dataTable, mappFld.ExternalFieldName);
                    }
                }
            }
            return props;
        }

        /// <summary>
        /// Returns false with default(T) when obj is not a T, which includes null.
        /// </summary>
        private static bool TryCast<T>(object obj, out T result)
        {
            if (obj is T)
            {
                result = (T)obj;
                return true;
            }
            result = default(T);
            return false;
        }

        /// <summary>
        /// Every column is typed string. A name already present, such as a property named like a
        /// required mapped field, gets no second column.
        /// </summary>
        private static void AddColumn(DataTable dataTable, string colName)
        {
            if (!dataTable.Columns.Contains(colName))
            {
                var col = new DataColumn(colName);
                MqEventLog.LogInformation("Adding " + colName + " to the data table");
                col.DataType = typeof(string);
                dataTable.Columns.Add(col);
            }
        }

        /// <summary>
        /// Passes every cell of every row to the custom converter, with a null mapped field when no
        /// mapping matches the caption case-insensitively. Progress goes into one message logged at
        /// the end: column notes are kept for the first 10 records only, while missing-mapping
        /// notes are added for every record. An exception is logged and stops the remaining rows.
        /// </summary>
        private void ConvertDataRows(DataTable records, ImportRule impRule)
        {
            try
            {
                string msg = "Optional conversion of values in the data rows.";
                if (records != null && CustomConverter != null)
                {
                    msg = msg + "# Rows: " + records.Rows.Count;
                    int count = 1;
                    foreach (System.Data.DataRow record in records.Rows)
                    {
                        var mappRow = new MappedDataRow(impRule.MappedFields, record);
                        foreach (System.Data.DataColumn col in records.Columns)
                        {
                            var mappFld = impRule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            if (mappFld == null)
                            {
                                msg = msg + "\nNo mapped field found for data column " + col.Caption;
                            }
                            CustomConverter.ConvertMappedDataRowColumn(col, mappRow, mappFld);
                            if (count <= 10)
                            {
                                msg = msg + "\nProcessed column [" + col.Caption + "] of record " + count;
                            }
                        }
                        count++;
                    }
                }
                MqEventLog.LogInformation(msg);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Adds each required mapped field unless the rule already has one with the same external
        /// name (case-insensitive) and the same FieldID. A same-named field with a different
        /// FieldID is added alongside it, and the case-insensitive lookups in ConvertDataRows then
        /// take whichever comes first in the list.
        /// </summary>
        private void AddMappedFieldsFromConverter(ImportRule impRule)
        {
            try
            {
                if (CustomConverter != null && CustomConverter.RequiredMappedFields != null)
                {
                    foreach (var mappFld in CustomConverter.RequiredMappedFields)
                    {
                        if (impRule.MappedFields.FirstOrDefault(m => m.ExternalFieldName.ToLower() == mappFld.ExternalFieldName.ToLower()
                            && m.FieldID == mappFld.FieldID) == null)
                        {
                            impRule.MappedFields.Add(mappFld);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

    }
}
