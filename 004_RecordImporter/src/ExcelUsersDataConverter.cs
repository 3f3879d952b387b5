/*
 * Rewrites user-import rows in a DataTable, then hands each row to a UserDataConverter. The mapped
 * location cell is replaced by a location ID when one is found or created. The mapped organization
 * cell may get a newly created organization. For each row, the location and organization steps run
 * first and change the DataRow in place; only then is a MappedDataRow built and every column
 * passed to UserDataConverter.ConvertMappedDataRowColumn, together with its mapped field or null.
 */
using RecordImporter.Enums;
using System;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    class ExcelUsersDataConverter: ExcelDataConverter
    {
        /// <summary>
        /// Any exception, from the setup or from any row, is logged and ends the whole call, so
        /// rows after a failing one stay unconverted. A null records table does nothing.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule)
        {
            try
            {
                var uadconv = new UserDataConverter(session);
                uadconv.ImportRule = rule;
                // Fetched once, outside the row loop, and used only as the field argument of the
                // alias lookup below.
                var locField = session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);

                if (records != null)
                {
                    foreach (DataRow record in records.Rows)
                    {
                        // ==================================
                        // LOCATIONS  - ByName or Level1.ItemName basis
                        // ==================================
                        var mappField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                        // A workbook without the mapped location column still gets the rest of its
                        // conversion.
                        if (mappField != null && records.Columns.Contains(mappField.ExternalFieldName))
                        {
                            MqEventLog.LogInformation("ExcelUserDataConverter.ConvertAll Before convert, loc value = " 
                                                        + record[mappField.ExternalFieldName].IfNull());
                            // The cell is read as text through IfNull. When that gives an empty
                            // string, the lookup is skipped and that empty string is written back.
                            var recloc = record[mappField.ExternalFieldName].IfNull();
                            if (recloc != "")
                            {
                                var locs = session.Locations;
                                MqEventLog.LogInformation("Looking by name for " + recloc);
                                var lookuploc = locs.FirstWithAnyKey(recloc);
                                // If we don't find it by name, then check the aliases.
                                if (lookuploc == null)
                                {
                                    MqEventLog.LogInformation("Looking by alias for " + recloc);
                                    // First, go by level and create if necessary.
                                    lookuploc = locs.FindMatchOrCreateInLevel(recloc, null, locField, false);
                                }
                                // When neither lookup yields a location, the cell keeps its text,
                                // e.g. North stays North. A hit replaces it with the location's ID
                                // as text, e.g. North becomes 17 if that location's ID is 17.
                                if (lookuploc != null)
                                {
                                    recloc = lookuploc.ID.ToString();
                                }
                            }
                            record[mappField.ExternalFieldName] = recloc;
                            MqEventLog.LogInformation("ExcelUserDataConverter.ConvertAll, After convert, loc value = "
                                                        + record[mappField.ExternalFieldName].IfNull());
                        }

                        // ==================================
                        // Organizations
                        // ==================================
                        var mapOrgField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Organization.ID).FirstOrDefault();
                        // Here the rule must map Organization, but the column's presence is not
                        // checked. If the column is missing, the indexer throws inside
                        // ConvertRecordField_Organization, which logs the error and lets this row
                        // go on.
                        if (mapOrgField != null)
                        {
                            ConvertRecordField_Organization(record, mapOrgField, rule, session);
                        }


                        // Built after both rewrites, so the per-column conversion runs on the
                        // updated location and organization values.
                        var mappedDataRow = new MappedDataRow(rule.MappedFields, record);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Columns are matched to mapped fields by comparing caption and
                            // external name case-insensitively. A column with no match is still
                            // passed on, with a null mapped field.
                            var mappFld = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            uadconv.ConvertMappedDataRowColumn(col, mappedDataRow, mappFld);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Acts only when the mapped field allows creating missing choice values; otherwise the
        /// cell is untouched. When OrganizationCollection.Exists does not report a non-empty name,
        /// an organization is created from a UserAccountBase carrying that name, and the cell then
        /// holds the text of Create's result. An existing name is written back unchanged. Errors
        /// are logged, not rethrown, so ConvertAll continues with the same row.
        /// </summary>
        private void ConvertRecordField_Organization(DataRow record, MappedField mappedField, ImportRule rule, MqCensusSessionCore session)
        {
            try
            {
                if (mappedField != null && record != null)
                {
                    if (mappedField.CreateChoiceValIfMissing)
                    {
                        var recOrg = record[mappedField.ExternalFieldName].IfNull();
                        if (recOrg != "")
                        {
                            // Lookup by name or create a new one.
                            var collOrgs = new OrganizationCollection(session);
                            if (!collOrgs.Exists(recOrg))
                            {
                                var user = new UserAccountBase();
                                user.Name = recOrg;
                                recOrg = collOrgs.Create(user).ToString();
                            }
                        }
                        record[mappedField.ExternalFieldName] = recOrg;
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
