/*
 * Rewrites exported PowerSchool rows in place before the shared user conversion runs. ConvertAll
 * first reads the rule's default Category to choose a one-letter prefix for external IDs. It then
 * walks every row: it prefixes the mapped external ID, overwrites the location column with the
 * school's resolved name, replaces a homeroom teacher's last name with a matching teacher account
 * name from LookupTeacher, and maps the staff type code onto a category number. Only after these
 * edits does each column go through UserDataConverter, so the converter sees the rewritten values.
 * Any exception is logged and ends the whole run.
 */
using System;
using System.Linq;
using MqCenCore;
using VNDBUtils;
using MqUtilsNET;
using System.Data;
using oRule = MqCenCore.ImportRule;
using oSessionCore = MqCenCore.MqCensusSessionCore;

namespace RecordImporter
{
    class PowerSchoolDataConverter
    {

        /// <summary>
        /// Numbers for the staff type codes in the source data; Teacher is 1, the only code the
        /// category conversion below turns into the Teacher category.
        /// </summary>
        enum PSStaffType
        {
            NotAssigned = 0,
            Teacher = 1,
            Staff = 2,
            LunchStaff = 3,
            Substitute = 4,
        }


        /// <summary>
        /// Changes cell values of records in place and adds no columns. When schoolLocation is
        /// null, location and teacher rewriting are skipped for every row.
        /// </summary>
        public void ConvertAll(DataTable records, oSessionCore session, oRule rule, VNLocation schoolLocation)
        {
            try
            {
                UserAccount.CategoryEnum Category;
                // Stays empty unless the rule's default Category is Student or Staff, and an empty
                // prefix turns off external ID rewriting below.
                string CategoryPrefix = "";

                UserDataConverter udc = new UserDataConverter(session);
                udc.ImportRule = rule;

                if (rule != null)
                {
                    DefaultValueField dvf = rule.DefaultValues.Find(x => x.FieldID == UserAccount.DtsFields.Category.ID);
                    if (dvf != null)
                    {
                        // The default is stored as text holding the enum's number; int.Parse
                        // throws on non-numeric text, and the outer catch logs it.
                        Category = (UserAccount.CategoryEnum)int.Parse(dvf.DefaultValue);
                        if (Category == UserAccount.CategoryEnum.Student)
                        {
                            CategoryPrefix = "s";
                        }
                        else if (Category == UserAccount.CategoryEnum.Staff)
                        {
                            CategoryPrefix = "t";
                        }
                    }
                }

                if (records != null)
                {
                    MappedField externalIDField = null;
                    // set this only if a category prefix applies.
                    if (CategoryPrefix != "")
                    {
                        // Looked up once for all rows; if the rule maps no PowerSchool external ID
                        // field, no row gets a prefix.
                        externalIDField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
                    }
                    foreach (DataRow row in records.Rows)
                    {
                        if (externalIDField != null)
                        {
                            string ExternalIDValue = MqCenUtils.IfNull(row[externalIDField.ExternalFieldName]);
                            // Blank IDs are skipped so an empty cell never becomes the bare
                            // prefix; for example, a student ID of 1234 becomes s1234.
                            if (ExternalIDValue != "")
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, external ID value = " + ExternalIDValue);
                                row[externalIDField.ExternalFieldName] = CategoryPrefix + ExternalIDValue;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll After convert, external ID value = " + CategoryPrefix + ExternalIDValue);
                            }
                        }

                        if (schoolLocation != null)
                        {
                            MappedField locField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (locField != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, loc value = " + MqCenUtils.IfNull(row[locField.ExternalFieldName]));
                                string loc = schoolLocation.ResolveFullName(3); // this== LocationLevel.School
                                // Every row gets the same school name, whatever location value the
                                // export carried.
                                row[locField.ExternalFieldName] = loc;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(row[locField.ExternalFieldName]));
                            }

                            MappedField teacherField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (teacherField != null)
                            {
                                // get the teacher's last name
                                string teacherLastName = MqCenUtils.IfNull(row[teacherField.ExternalFieldName]);
                                if (teacherLastName != "")
                                {
                                    string foundTeacherName = "";
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, teacher value = " + teacherLastName);
                                    // Find a teacher with last name = teacherLastName && location = loc.

                                    if (schoolLocation != null)
                                    {
                                        foundTeacherName = LookupTeacher(teacherLastName, session, schoolLocation.ID);
                                    }
                                    // When no teacher matches, foundTeacherName is still empty, so
                                    // the cell is cleared rather than keeping the last name.
                                    row[teacherField.ExternalFieldName] = foundTeacherName;
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, teacher value = " + MqCenUtils.IfNull(row[teacherField.ExternalFieldName]));
                                }
                            }
                        }

                        MappedField catField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Category.ID).FirstOrDefault();
                        if (catField != null)
                        {
                            // The mapped column may be absent from this export, and in that case
                            // the row's category is left as it is.
                            if (VNDataRow.ColumnExists(row, catField.ExternalFieldName))
                            {
                                // get the staff type, and convert it
                                string staffType = VNDataRow.Get(row, catField.ExternalFieldName);
                                if (staffType != "")
                                {
                                    // Starts as Staff so that any non-empty code other than "1"
                                    // ends up as Staff; for example, "2" and "4" both give the
                                    // Staff number, and "1" gives Teacher.
                                    string catValue = ((int)UserAccount.CategoryEnum.Staff).ToString();
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, staff type value = " + staffType);
                                    switch (staffType)
                                    {
                                        case "1":
                                            catValue = ((int)UserAccount.CategoryEnum.Teacher).ToString();
                                            break;
                                    }

                                    row[catField.ExternalFieldName] = catValue;
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, staff type value = " + MqCenUtils.IfNull(row[catField.ExternalFieldName]));
                                }
                            }
                        }

                        // Wraps the already edited row, so the column conversion reads the
                        // rewritten values.
                        MappedDataRow mdr = new MappedDataRow(rule.MappedFields, row);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Matches columns to mapped fields by caption, ignoring case; for an
                            // unmapped column mf is null and is still passed on.
                            MappedField mf = rule.MappedFields.Where(f=>f.ExternalFieldName.ToLower() == col.Caption.ToLower()).FirstOrDefault();
                            udc.ConvertMappedDataRowColumn(col, mdr, mf);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, so a failure partway through leaves earlier rows
                // converted and later rows untouched.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the Name of the first teacher account whose last name and location ID both
        /// match, or an empty string when nothing matches or the last name is empty.
        /// </summary>
        private string LookupTeacher(string teacherLastName, oSessionCore session, int schoolLocation)
        {
            string rVal = "";

            if (teacherLastName != "")
            {
                UserAccount ua = session.UserAccounts.FindFirst(UserAccount.DtsFields.Last_Name.Name, teacherLastName,
                    UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Teacher,
                    UserAccount.DtsFields.Location.Name, schoolLocation);
                if (ua != null)
                {
                    rVal = ua.Name;
                }
            }
            return rVal;
        }
    }
}
