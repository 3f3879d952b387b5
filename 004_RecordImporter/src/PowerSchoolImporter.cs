/*
 * Pulls district, school, staff and student records from a PowerSchool web service over HTTP with
 * a bearer token and feeds them into user accounts through the import rule. Import is the main
 * path: it fetches the district and resolves it to an organization id, imports district-office
 * staff, then pages through schools. For each school it resolves a location and imports that
 * school's staff and students one page at a time. Each page is flattened into a DataTable, given
 * default organization and category values, filled with per-student extension values where mapped,
 * run through PowerSchoolDataConverter and passed to _importRule.Import. The rule definition, the
 * cached extension list and the running totals are instance state shared by every step.
 * TestPowerSchoolExtensions and GetStudentCount only fetch samples or counts and log them, then
 * close the session.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using VNDBUtils;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using RecordImporter.Entities.PowerSchool;

//following
//https://support.powerschool.com/developer/#/page/oauth-access
namespace RecordImporter
{
    /// <summary>
    /// Drives one import run against a single PowerSchool service; the base URL and field mappings
    /// come from the import rule, and the bearer token comes from the caller.
    /// </summary>
    class PowerSchoolImporter
    {
        /// <summary>
        /// Session used for organizations, locations, settings and projects;
        /// TestPowerSchoolExtensions and GetStudentCount close it when they finish.
        /// </summary>
        MqCensusSessionCore _session;
        /// <summary>
        /// Import rule whose ImpRuleDefinition holds the field mappings, default values and service
        /// URL; every page of staff and students is run through it in turn.
        /// </summary>
        UserImportRule _importRule;
        /// <summary>
        /// Token sent as "Bearer {token}" on every request built by GetHttpClient.
        /// </summary>
        string _authToken = "";
        /// <summary>
        /// Running student total, added to by each ImportStudents call that finishes without an
        /// exception and logged at the end of Import.
        /// </summary>
        int _totalStudents;
        /// <summary>
        /// Running staff total, added to by each ImportStaff call that finishes without an
        /// exception and logged at the end of Import.
        /// </summary>
        int _totalStaff;
        /// <summary>
        /// Set once GetExtensionsFromMappings has built the list, so later calls on this instance
        /// reuse _extensions without reading the mappings again.
        /// </summary>
        private bool _extensionsRetreived;
        /// <summary>
        /// Comma-separated list of extension table names taken from the mappings, sent as the
        /// extensions query value for each student.
        /// </summary>
        string _extensions = "";
        /// <summary>
        /// Mapped external field names that begin with this prefix are extension fields, written as
        /// EXT.table.field.
        /// </summary>
        private const string EXTENSION_PREFIX = "EXT.";

        /// <summary>
        /// Only stores its arguments; nothing is sent over the network until one of the public
        /// methods runs.
        /// </summary>
        public PowerSchoolImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }

        /// <summary>
        /// Sampling run: takes the district, the first page of at most five schools and, for each
        /// school, the first ten active students with expansions. It runs the same conversion and
        /// extension steps as ImportStudents but writes the mapped values to the log through
        /// LogTestDetails instead of importing them. Failed responses are passed over without an
        /// error.
        /// </summary>
        public async Task TestPowerSchoolExtensions()
        {
            //used to get District, Student, Staff
            using HttpClient client = GetHttpClient();
            string strQuery = "";

            // Prepares the rule definition with the same argument Import passes, before any page
            // is converted or any default value is added.
            _importRule.ImpRuleDefinition.InitializeImport(true);

            //District
            RecordImporter.Entities.PowerSchool.PowerSchoolDistrictDetail district = null;
            // The trailing "?" adds no parameters; the query is resolved against the client's base
            // address.
            strQuery = "ws/v1/district?";
            MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery);
            // If any response in this chain is not a success, every nested block is skipped and
            // the method goes straight to closing the session.
            HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                string data = await response.Content.ReadAsStringAsync();
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + data);
                Entities.PowerSchool.PowerSchoolDistrictContainer contianer = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolDistrictContainer>(data);
                if (contianer != null)
                {
                    // The district may itself be null here; only the Organization default below
                    // checks for that.
                    district = contianer.district;

                    //Schools
                    strQuery = "ws/v1/district/school?pagesize=5&page=1";
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
                    // Only page one is requested, with a page size of five, so this sample covers
                    // at most five schools.
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string schoolsData = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsData);
                        Entities.PowerSchool.PowerSchoolSchoolContainer container = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolSchoolContainer>(schoolsData);
                        if (container != null)
                        {
                            // A null school list ends the run after a single log line.
                            if (container.schools.school == null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
                            }
                            else
                            {
                                foreach (Entities.PowerSchool.PowerSchoolSchoolDetail school in container.schools.school)
                                {
                                    // The q filter keeps students whose enroll_status is A; page
                                    // one with a page size of ten caps the sample at ten students
                                    // per school. The expansions ask for the nested sections that
                                    // the mappings may refer to.
                                    strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=10&page=1&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
                                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                                    if (response.IsSuccessStatusCode)
                                    {
                                        string studentData = await response.Content.ReadAsStringAsync();
                                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString length=" + studentData.Length);
                                        Entities.PowerSchool.PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolStudentContainer>(studentData);
                                        if (studentContainer != null)
                                        {
                                            // A null list means the service returned no students
                                            // for this school, so only a log line is written.
                                            List<Entities.PowerSchool.PowerSchoolStudentDetail> students = studentContainer.students.student;
                                            if (students == null)
                                            {
                                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got no students");
                                            }
                                            else
                                            {
                                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got " + students.Count + " students");

                                                //dataTable has the translated fields from the field mappings
                                                ImportToDataTableConverter dtConverter = new ImportToDataTableConverter();
                                                dtConverter.ConvertPropertiesInLowerLevels = true;
                                                // Builds one row per student with the columns named
                                                // by the rule's mappings; the flag is set before
                                                // Convert, as it is in ImportStudents and
                                                // ImportStaff.
                                                DataTable dataTable = dtConverter.Convert(students, _importRule.ImpRuleDefinition);

                                                // Here the Organization default is the district
                                                // name, not an organization id as in ImportStudents,
                                                // because this path never resolves an organization.
                                                if (district != null)
                                                {
                                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, district.name);
                                                }
                                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());

                                                // Extension columns are added and filled before
                                                // ConvertAll so that the converter sees them with
                                                // the other mapped columns.
                                                await AddExtensionData(dataTable, UserAccount.CategoryEnum.Student);

                                                // The converter is given no school location, so rows
                                                // keep whatever location their mappings supply.
                                                PowerSchoolDataConverter dataConverter = new PowerSchoolDataConverter();
                                                //schoolLocation = null: no default location specified
                                                dataConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);

                                                // Labels each mapped column with its caption from
                                                // the students project when that field exists there.
                                                LogTestDetails(dataTable, _importRule.ImpRuleDefinition.MappedFields, _session.Projects.Get(VNProject.ProjTemplate.UsersStudents));
                                                // Drops this school's table before the loop moves on
                                                // to the next school.
                                                dataTable = null;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached after any failed response too, but an exception thrown by a call above skips
            // it.
            _session.CloseSession();
        }

        /// <summary>
        /// Counts students school by school, reading the first page of up to 100 schools and paging
        /// through each school's students 100 at a time, then writes one warning-level summary. For
        /// example, a school with 230 matching students returns 100, 100 and 30 on pages 1 to 3 and
        /// a null list on page 4, so its count is 230.
        /// </summary>
        public async Task GetStudentCount(string conditionsQuery)
        {
            // Collects one line per school for the summary written at the end.
            string logResults = "";
            int districtCount = 0;

            //used to get District, Student, Staff
            using HttpClient client = GetHttpClient();
            string strQuery = "";

            //District
            strQuery = "ws/v1/district?";
            MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery);
            HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                string data = await response.Content.ReadAsStringAsync();
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + data);
                Entities.PowerSchool.PowerSchoolDistrictContainer contianer = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolDistrictContainer>(data);
                if (contianer != null)
                {
                    PowerSchoolDistrictDetail district = contianer.district;
                    //Schools
                    strQuery = "ws/v1/district/school?pagesize=100&page=1";
                    // Only the first page of schools is read, unlike Import, which keeps
                    // requesting pages of schools.
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string schoolsData = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsData);
                        Entities.PowerSchool.PowerSchoolSchoolContainer container = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolSchoolContainer>(schoolsData);
                        if (container != null)
                        {
                            if (container.schools.school == null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
                            }
                            else
                            {
                                int schoolCount = 0;
                                foreach (Entities.PowerSchool.PowerSchoolSchoolDetail school in container.schools.school)
                                {
                                    // Reset for every school so each summary line shows that
                                    // school's count only.
                                    int countPerSchool = 0;
                                    int intCurrentPage = 0;
                                    bool boolMoreRecords = true;
                                    schoolCount++;
                                    MqEventLog.LogInformation("Getting Students for " + school.name);
                                    // The loop stops only when a page parses with a null student
                                    // list; a failed response throws instead.
                                    while (boolMoreRecords)
                                    {
                                        intCurrentPage++;
                                        strQuery = "ws/v1/school/" + school.id + "/student?pagesize=100&page=" + intCurrentPage;
                                        // conditionsQuery is appended as given, so it must already
                                        // be valid q syntax and safe to place in a URL. When it is
                                        // empty, every student is counted, with no enroll-status
                                        // filter.
                                        if (!string.IsNullOrEmpty(conditionsQuery))
                                        {
                                            strQuery += "&q=" + conditionsQuery;
                                        }
                                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                                        response = await client.GetAsync(strQuery).ConfigureAwait(false);
                                        if (response.IsSuccessStatusCode)
                                        {
                                            string studentData = await response.Content.ReadAsStringAsync();
                                            MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString length=" + studentData.Length);
                                            Entities.PowerSchool.PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolStudentContainer>(studentData);
                                            if (studentContainer != null)
                                            {
                                                List<Entities.PowerSchool.PowerSchoolStudentDetail> students = studentContainer.students.student;
                                                // A null list marks the page after the last one and
                                                // ends paging for this school.
                                                if (students == null)
                                                {
                                                    boolMoreRecords = false;
                                                }
                                                else
                                                {
                                                    countPerSchool += students.Count;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // There is no catch in this method, so the exception
                                            // reaches the caller and the session is not closed.
                                            throw new Exception(response.StatusCode.ToString());
                                        }
                                    }
                                    // Produces lines such as "3) Central High = 230", numbered in
                                    // the order the service listed the schools.
                                    logResults += schoolCount + ") " + school.name + " = " + countPerSchool + "\r\n";
                                    districtCount += countPerSchool;
                                }
                            }
                        }
                        // Written even when no schools came back, in which case the district total
                        // is 0.
                        MqEventLog.LogWarning("\r\nUsing query " + conditionsQuery + "\r\n\r\n" + logResults + "\r\nDistrict total = " + districtCount);
                    }
                }
            }
            _session.CloseSession();
        }

        /// <summary>
        /// Writes one log entry per row. Only columns whose names match a mapped external field
        /// name are included, with the comparison ignoring case. Each line shows the column, the
        /// target field and the value, for example "grade_level (Grade-14) = 7". An exception ends
        /// the logging for all remaining rows.
        /// </summary>
        private void LogTestDetails(DataTable dataTable, List<MappedField> mappedFields, VNProject usersProject)
        {
            try
            {
                int rowCount = 1;
                foreach (DataRow row in dataTable.Rows)
                {
                    string strInfo = "";
                    foreach (DataColumn col in row.Table.Columns)
                    {
                        string colName = col.ColumnName;
                        if (mappedFields != null)
                        {
                            // Columns with no matching mapping are left out of the log entry.
                            MappedField mappedField = mappedFields.FirstOrDefault(f => f.ExternalFieldName.Equals(colName, StringComparison.CurrentCultureIgnoreCase));
                            if (mappedField != null)
                            {
                                string fieldInfo = mappedField.FieldID.ToString();
                                // If the students project has no such field, the label falls back
                                // to the bare field id.
                                if (usersProject.Fields.Exists(mappedField.FieldID))
                                {
                                    fieldInfo = usersProject.Fields.GetField(mappedField.FieldID).Caption + "-" + mappedField.FieldID;
                                }
                                // VNDataRow.Get reads the cell by column name for the log text.
                                strInfo += colName + " (" + fieldInfo + ") = " + VNDataRow.Get(row, colName) + "\r\n";
                            }
                        }
                    }
                    MqEventLog.LogInformation("student " + rowCount + "\r\n" + strInfo);
                    rowCount++;
                }
            }
            catch (Exception ex)
            {
                // Logging is diagnostic only, so errors are recorded and not passed back to the
                // caller.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Full import. Resolves the district to an organization, imports district-office staff,
        /// then pages through schools 100 at a time; for each school it resolves a location and
        /// imports staff and students as the settings allow. InitializeImport comes first and
        /// FinalizeImport(1) comes last, and FinalizeImport is reached only if school paging ends
        /// normally. Every exception is logged and swallowed, so the returned Task always completes
        /// without a fault.
        /// </summary>
        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff");

                //used to get District, Student, Staff
                using HttpClient client = GetHttpClient();
                string strQuery = "";

                // Must run before any staff or student page passes through the rule definition.
                _importRule.ImpRuleDefinition.InitializeImport(true);

                //District
                Entities.PowerSchool.PowerSchoolDistrictDetail district = null;
                Entities.PowerSchool.PowerSchoolDistrictContainer contianer = null;
                strQuery = "ws/v1/district?";
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery);
                // A failed district request is not fatal; district stays null and AddDistrict then
                // returns 0.
                HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    string districtString = await response.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
                    contianer = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolDistrictContainer>(districtString);
                    if (contianer != null)
                    {
                        district = contianer.district;
                    }
                }

                // 0 means no organization was resolved; later steps check districtID > 0 before
                // setting the Organization default.
                int districtID = AddDistrict(district);
                // Built even when districtID is 0.
                _importRule.ImpRuleDefinition.Organization = new OrganizationAccount(_session, districtID);

                //staff of the district office
                if (ShouldImport(UserAccount.CategoryEnum.Faculty))
                {
                    // A null school makes ImportStaff query school id "0" and label the run
                    // "district office". The Faculty category here is checked against the same
                    // "Staff" setting as school staff.
                    await ImportStaff(null, _importRule.ImpRuleDefinition, districtID, null);
                }
                else
                {
                    MqEventLog.LogWarning("Not importing district staff because the setting for what to import says not to");
                }

                //Schools
                int intCurrentPage = 0;
                // Schools are requested page by page until a page parses with a null school list.
                bool boolMoreRecords = true;
                while (boolMoreRecords)
                {
                    intCurrentPage++;
                    strQuery = "ws/v1/district/school?pagesize=100&page=" + intCurrentPage;
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string schoolsData = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsData);
                        Entities.PowerSchool.PowerSchoolSchoolContainer container = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolSchoolContainer>(schoolsData);
                        if (container != null)
                        {
                            // A null list marks the end of the schools and stops paging.
                            if (container.schools.school == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got" + container.schools.school.Count + "schools");
                                foreach (Entities.PowerSchool.PowerSchoolSchoolDetail school in container.schools.school)
                                {
                                    // May return null when no matching location exists and the
                                    // school has no physical address; in that case students get no
                                    // location from the converter and staff get no Location
                                    // default.
                                    VNLocation schoolLocation = AddLocation(school);

                                    // ShouldImport reads the settings record again for every
                                    // school and category.
                                    if (ShouldImport(UserAccount.CategoryEnum.Staff))
                                    {
                                        await ImportStaff(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to");
                                    }

                                    if (ShouldImport(UserAccount.CategoryEnum.Student))
                                    {
                                        await ImportStudents(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Caught by the catch below, so the remaining schools are skipped and
                        // FinalizeImport is not called.
                        throw new Exception(response.StatusCode.ToString());
                    }
                }

                // Closes the run begun by InitializeImport; it is reached only when school paging
                // ends normally.
                _importRule.ImpRuleDefinition.FinalizeImport(1);

                MqEventLog.LogInformation("PowerSchool Importer - Total students found=" + _totalStudents + " and staff=" + _totalStaff);
            }
            catch (Exception ex)
            {
                // The error is only logged; callers cannot tell a failed run from a successful one
                // through the Task.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Resolves the district to an organization id in this order: a match on the PowerSchool
        /// external id (uuid), then an existing organization with the same name, then the
        /// organization set on the PowerSchool configuration record, and finally a newly created
        /// organization with that uuid and name. Returns 0 for a null district or when an exception
        /// occurs.
        /// </summary>
        int AddDistrict(Entities.PowerSchool.PowerSchoolDistrictDetail district)
        {
            int districtID = 0;
            try
            {
                if (district != null)
                {
                    OrganizationCollection organizations = new OrganizationCollection(_session);

                    // The external-id lookup runs only when the district has a uuid; a match here
                    // takes priority over matching by name.
                    if (!string.IsNullOrEmpty(district.uuid))
                    {
                        OrganizationAccount organizationWithExternalID = organizations.FindWithExternalID_Powerschool(district.uuid);
                        if (organizationWithExternalID != null)
                        {
                            districtID = organizationWithExternalID.ID;
                        }
                    }

                    // A non-positive id means the uuid gave no match, so the name is tried next.
                    if (districtID <= 0)
                    {
                        if (organizations.Exists(district.name))
                        {
                            districtID = organizations.Get(district.name).ID;
                        }
                        else
                        {
                            // The configured organization is consulted only when no organization
                            // has the district's name.
                            ConfigurationItem ci = new ConfigurationItem(_session) { ID = (int)ConfigurationItem.RecordIDs.PowerSchool };

                            // A positive value means an organization is configured on the
                            // PowerSchool settings record and all imported users go into it.
                            int resetOrganization = ci.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
                            //If organization is set to a value, make that the the orgaization the users get added to
                            if (resetOrganization > 0)
                            {
                                districtID = resetOrganization;
                            }
                        }
                        // Still unresolved, so a new organization is created with the uuid stored,
                        // letting the external-id lookup find it on later runs.
                        if (districtID <= 0)
                        {
                            UserAccountBase addOrganization = new UserAccountBase();
                            addOrganization.ExternalID_PowerSchool = district.uuid;
                            addOrganization.Name = district.name;

                            // The id returned by Create becomes the result; if an exception is
                            // thrown instead, the result is whatever id was reached before it.
                            districtID = organizations.Create(addOrganization);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return districtID;
        }

        /// <summary>
        /// Returns the location for a school. It first looks for a match on the school name with no
        /// parent. Failing that, it adds a school location under a city under the default country,
        /// provided the school has a physical address. Returns null when there is no match and no
        /// physical address, when adding fails, or on an exception.
        /// </summary>
        VNLocation AddLocation(Entities.PowerSchool.PowerSchoolSchoolDetail school)
        {
            VNLocation schoolLocation = null;
            try
            {
                //create or find the school
                Field locationField = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                MqEventLog.LogInformation("looking for location " + school.name);
                // A non-null result is used as is; the address is then not read at all.
                VNLocation findLocation = _session.Locations.FindMatchOrCreateInLevel(school.name, null, locationField);
                if (findLocation == null)
                {
                    MqEventLog.LogInformation("location not found, so create one");
                    // Without addresses or a physical address, nothing is created and the method
                    // returns null.
                    if (school.addresses != null)
                    {
                        if (school.addresses.physical != null)
                        {
                            // Every created location uses the same fixed country, whatever the
                            // address says.
                            string defaultCountry = PowerSchoolImporter.DefaultCountry();

                            // A country and a city are reused when found, else added, then a school
                            // location is added, each with the previous id as parent, so the school
                            // sits under city under country.
                            VNLocation useLocation = new VNLocation(_session, 0);
                            useLocation.ShortName = defaultCountry;
                            useLocation.Level = VNLocation.LevelEnum.Country;
                            useLocation.Status = Role.Status.Active;
                            useLocation.SetParentID(0);
                            // useLocation.Add runs only when the lookup returns null; either way
                            // the id becomes the parent of the city.
                            int countryLocationID = _session.Locations.FindMatchOrCreateInLevel(defaultCountry, null, locationField)?.ID ?? useLocation.Add();


                            VNLocation cityLocation = new VNLocation(_session, 0);
                            cityLocation.ShortName = school.addresses.physical.city;
                            cityLocation.Level = VNLocation.LevelEnum.City;
                            cityLocation.Country = defaultCountry;
                            cityLocation.Status = Role.Status.Active;
                            cityLocation.SetParentID(countryLocationID);
                            // A null city is looked up as "" under the country, but if a record is
                            // added its ShortName stays null.
                            int cityLocationID = _session.Locations.FindMatchOrCreateInLevel(school.addresses.physical.city ?? "", _session.Locations.Get(countryLocationID), locationField)?.ID ?? cityLocation.Add();


                            VNLocation schoolLocationTemp = new VNLocation(_session, 0);
                            schoolLocationTemp.ShortName = school.name;
                            schoolLocationTemp.Level = VNLocation.LevelEnum.School;
                            schoolLocationTemp.Country = defaultCountry;
                            schoolLocationTemp.City = school.addresses.physical.city;
                            schoolLocationTemp.Status = Role.Status.Active;
                            schoolLocationTemp.SetParentID(cityLocationID);
                            // Added without a further lookup, because the earlier search by school
                            // name has already returned no match.
                            int locationID = schoolLocationTemp.Add();

                            // A non-positive id from Add leaves the result null.
                            if (locationID > 0)
                            {
                                schoolLocation = _session.Locations.Get(locationID);
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Found location " + findLocation.ID);
                    schoolLocation = findLocation;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return schoolLocation;
        }

        /// <summary>
        /// Country used as the top level of every location that AddLocation creates; public and
        /// static, so it needs no instance.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Imports one school's active students page by page, 100 at a time. Each page is
        /// converted, given Organization and Category defaults, filled with extension values,
        /// converted with the school location, then imported into the built-in Students group. The
        /// importRule parameter is used only for SetLastRunData, while every other step goes
        /// through _importRule. Exceptions are logged here, so Import goes on with the next school.
        /// </summary>
        async Task ImportStudents(Entities.PowerSchool.PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students");

                //reset because we are importing just students
                _importRule.Reset();

                //used to get District, Student, Staff
                using HttpClient client = GetHttpClient();
                string strQuery = "";

                int studentCount = 0;
                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                // Paging starts again at page one for every school.
                MqEventLog.LogInformation("Getting Students for " + school.name);
                while (boolMoreRecords)
                {
                    intCurrentPage++;
                    // The q filter keeps enroll_status A; each page's number is taken from
                    // intCurrentPage.
                    strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=100&page=" + intCurrentPage + "&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                    HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string studentData = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString length=" + studentData.Length);
                        Entities.PowerSchool.PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolStudentContainer>(studentData);
                        if (studentContainer != null)
                        {
                            // A null list marks the page after the last one and ends paging.
                            List<Entities.PowerSchool.PowerSchoolStudentDetail> students = studentContainer.students.student;
                            if (students == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got" + students.Count + "students");
                                // Set to the size of the current page, not a running total, so it
                                // is overwritten on each page.
                                _importRule.ImpRuleDefinition.TotalProcessed = students.Count;

                                //dataTable has the translated fields from the field mappings
                                ImportToDataTableConverter dtConverter = new ImportToDataTableConverter();
                                dtConverter.ConvertPropertiesInLowerLevels = true;
                                DataTable dataTable = dtConverter.Convert(students, _importRule.ImpRuleDefinition);

                                // With no resolved organization, the Organization default is not
                                // added.
                                if (districtID > 0)
                                {
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                                }
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());

                                // Extension columns must be filled before ConvertAll and Import
                                // read the table.
                                await AddExtensionData(dataTable, UserAccount.CategoryEnum.Student);

                                PowerSchoolDataConverter dataConverter = new PowerSchoolDataConverter();
                                // Unlike ImportStaff, the school location is passed to the
                                // converter instead of being set as a default value.
                                dataConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, schoolLocation);

                                // Each page is imported as its own batch into the built-in
                                // Students group.
                                _importRule.Import(dataTable, new[] { UserGroup.BuiltinGroups.Students.Name });
                                studentCount += students.Count;
                            }
                        }
                    }
                    else
                    {
                        // Caught below, so SetLastRunData and the total update are skipped for
                        // this school.
                        throw new Exception(response.StatusCode.ToString());
                    }
                }
                // Runs once, after the last page of this school.
                importRule.SetLastRunData();

                // Adds only this school's count, and only when every page succeeded.
                _totalStudents = _totalStudents + studentCount;
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents found " + studentCount + " students at " + school.name);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Imports staff for one school, or for the district office when school is null, paging 100
        /// at a time with expansions. Each page gets Organization, Location and Category defaults,
        /// is converted and imported into the built-in Teachers group. Errors are logged, not
        /// thrown.
        /// </summary>
        async Task ImportStaff(Entities.PowerSchool.PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff");

                //reset because we are importing just staff
                _importRule.Reset();

                //used to get District, Student, Staff
                using HttpClient client = GetHttpClient();
                string strQuery = "";

                //district/school/staff is equiv to this: school/{ID}/staff

                int staffCount = 0;
                int intCurrentPage = 0;
                bool boolMoreRecords = true;

                // "0" is the school id used for the district office, and the name appears only in
                // log lines.
                string schoolID = "0";
                string schoolName = "district office";
                if (school != null)
                {
                    schoolID = school.id;
                    schoolName = school.name;
                }

                MqEventLog.LogInformation("Getting Staff for " + schoolName); //ws/v1/school/{@id}/staff
                while (boolMoreRecords)
                {
                    intCurrentPage++;
                    // Expansions add the nested addresses, emails, phones and school affiliations
                    // for the mappings.
                    strQuery = "ws/v1/school/" + schoolID + "/staff?pagesize=100&page=" + intCurrentPage + "&expansions=addresses,emails,phones,school_affiliations";
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff strQuery=" + strQuery);
                    HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string staffData = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff staffString length=" + staffData.Length);
                        Entities.PowerSchool.PowerSchoolStaffContainer staffContainer = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolStaffContainer>(staffData);
                        if (staffContainer != null)

                        {
                            List<Entities.PowerSchool.PowerSchoolStaffDetail> powerSchoolStaff = staffContainer.staffs.staff;
                            if (powerSchoolStaff == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff got" + powerSchoolStaff.Count + "staffs");
                                // Set to this page's size only, as in ImportStudents.
                                _importRule.ImpRuleDefinition.TotalProcessed = powerSchoolStaff.Count;

                                //dataTable has the translated fields from the field mappings
                                ImportToDataTableConverter dtConverter = new ImportToDataTableConverter();
                                dtConverter.ConvertPropertiesInLowerLevels = true;
                                DataTable dataTable = dtConverter.Convert(powerSchoolStaff, _importRule.ImpRuleDefinition);

                                if (districtID > 0)
                                {
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                                }
                                if (schoolLocation != null)
                                {
                                    // Staff receive the location as a default value holding the
                                    // name from GetSchoolFullName, while ConvertAll below gets
                                    // null.
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Location, GetSchoolFullName(schoolLocation));
                                }
                                // Every staff row defaults to Faculty, including district-office
                                // staff.
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Faculty).ToString());

                                PowerSchoolDataConverter dataConverter = new PowerSchoolDataConverter();
                                // Passing null keeps the converter from applying a school
                                // location; the Location default above is used instead.
                                dataConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);

                                // Each page is imported as its own batch into the built-in
                                // Teachers group.
                                _importRule.Import(dataTable, new[] { UserGroup.BuiltinGroups.Teachers.Name });
                                staffCount += powerSchoolStaff.Count;
                            }
                        }
                    }
                    else
                    {
                        // Caught below, so SetLastRunData and the staff total are skipped for this
                        // school or office.
                        throw new Exception(response.StatusCode.ToString());
                    }
                }
                // Runs once, after the last page.
                importRule.SetLastRunData();

                _totalStaff = _totalStaff + staffCount;
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff found " + staffCount + " staff at " + schoolName);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// For students only, adds a column for each EXT. mapping and fills it per row. It makes
        /// one request per student, in sequence, using the id in the column mapped to the
        /// PowerSchool external id. Nothing is filled when no mapping targets that field. Other
        /// categories return without changes.
        /// </summary>
        private async Task AddExtensionData(DataTable dataTable, UserAccount.CategoryEnum type)
        {
            try
            {
                string strExtensions = "";
                // Extension data is fetched for students only; staff pages never reach this
                // branch.
                if (type == UserAccount.CategoryEnum.Student)
                {
                    strExtensions = GetExtensionsFromMappings();
                    MqEventLog.LogInformation("AddExtensionData extensions=" + strExtensions);
                    if (!string.IsNullOrEmpty(strExtensions))
                    {
                        AddExtensionMappingColumnsToTable(dataTable);

                        //get extensionid fields
                        List<MappedField> mappedFields = _importRule.ImpRuleDefinition.MappedFields;
                        // The first mapping that targets the PowerSchool external id field names
                        // the column that supplies each student's id.
                        MappedField mappedField = mappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
                        if (mappedField != null)
                        {
                            foreach (DataRow row in dataTable.Rows)
                            {
                                //always use ExternalID so we don't have to write more code
                                string strStudentID = MqCenUtils.IfNull(row[mappedField.ExternalFieldName]);
                                // Rows with an empty id are skipped.
                                if (strStudentID != "")
                                {
                                    if (MqCenUtils.IsNumeric(strStudentID)) //comes back as 400 Bad Request if not numeric
                                    {
                                        // Awaited one at a time, so the number of requests grows
                                        // with the page size, for example 100 requests for a full
                                        // page.
                                        await FillStudentExtensions(MqCenUtils.IfNullL(strStudentID), row, strExtensions);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex); //log the errror and then move on to import any remaining users
            }
        }

        /// <summary>
        /// Builds a comma-separated list of distinct extension table names from the second segment
        /// of each EXT. mapping. For example, EXT.tableA.x, EXT.tableA.y and EXT.tableB.z give
        /// "tableA,tableB". The list is built once per instance and reused afterward; an exception
        /// before the flag is set leaves it to be tried again on the next call.
        /// </summary>
        private string GetExtensionsFromMappings()
        {
            string extensions = "";

            try
            {
                // After the first build, later changes to the mappings are not seen.
                if (_extensionsRetreived == false)
                {
                    List<string> list = new List<string>();
                    foreach (MappedField mappedField in _importRule.ImpRuleDefinition.MappedFields)
                    {
                        // The prefix match is case-sensitive, so "ext." mappings are not counted.
                        if (mappedField.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                        {
                            string extName = "";
                            string[] split = mappedField.ExternalFieldName.Split('.');
                            // A bare "EXT." splits into "EXT" and "", which passes the length
                            // check but is then dropped as empty.
                            if (split.Length >= 2)
                            {
                                extName = split[1];
                                // Duplicates are skipped, so each table appears once in the list.
                                if (!string.IsNullOrEmpty(extName) && !list.Exists(x => x == extName))
                                {
                                    MqEventLog.LogInformation("Adding extension " + extName);
                                    list.Add(extName);
                                }
                            }
                        }
                    }
                    if (list.Count > 0)
                    {
                        extensions = string.Join(",", list);
                    }

                    // Stays "" when no mapping carries the prefix, and AddExtensionData then does
                    // nothing.
                    _extensions = extensions;

                    _extensionsRetreived = true;
                }
                MqEventLog.LogInformation("GetExtensionsFromMappings returning " + _extensions);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Returns the cached value even on the path that caught an exception.
            return _extensions;
        }

        /// <summary>
        /// Ensures that every EXT. mapping has a string column named exactly after its external
        /// name, so FillStudentExtensions can assign row[ExternalFieldName] without a
        /// missing-column error.
        /// </summary>
        private void AddExtensionMappingColumnsToTable(DataTable dataTable)
        {
            try
            {
                List<MappedField> mappedFields = _importRule.ImpRuleDefinition.MappedFields;
                foreach (MappedField mappedField in mappedFields)
                {
                    if (mappedField.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                    {
                        // Columns already created by the converter are left as they are.
                        if (!dataTable.Columns.Contains(mappedField.ExternalFieldName))
                        {
                            MqEventLog.LogInformation("Adding extension column " + mappedField.ExternalFieldName);
                            DataColumn column = new DataColumn(mappedField.ExternalFieldName);
                            // Every extension value is stored as text.
                            column.DataType = System.Type.GetType("System.String");
                            dataTable.Columns.Add(column);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        //using StudentFields.appsDefault to return the extensions data because we don't know prior the extension tables the user will want
        async Task FillStudentExtensions(int studentID, DataRow row, string extensions)
        {
            // Requests one student with the given extension tables and copies matching values into
            // the row. Only the single _table_extension object in the response is read. Mapping
            // segments are matched case-sensitively: the second to the table name and the third to
            // the field name. For example, mapping EXT.tableA.grade with table tableA and field
            // grade holding "7" sets the row's EXT.tableA.grade cell to "7". A failed response
            // leaves the row unchanged.
            try
            {
                using HttpClient client = GetHttpClient();
                // The extensions parameter is the comma-separated table list from
                // GetExtensionsFromMappings.
                string strQuery = "ws/v1/student/" + studentID + "?extensions=" + extensions;
                MqEventLog.LogInformation("PowerSchoolImporter.GetStudentExtensions strQuery=" + strQuery);
                using HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    string studentStringWithExtensions = await response.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("studentStringWithExtensions length=" + studentStringWithExtensions.Length);
                    Entities.PowerSchool.PowerSchoolStudentExt studentWithExtensionContainer = JsonConvert.DeserializeObject<Entities.PowerSchool.PowerSchoolStudentExt>(studentStringWithExtensions);
                    if (studentWithExtensionContainer != null)
                    {
                        // Any null level below this point ends the method without writing to the
                        // row.
                        Entities.PowerSchool.PowerSchoolExtensionData extensionData = studentWithExtensionContainer.student._extension_data;
                        if (extensionData != null)
                        {
                            Entities.PowerSchool.PowerSchoolExtensionTable extensionTable = extensionData._table_extension;
                            if (extensionTable != null)
                            {
                                Entities.PowerSchool.PowerSchoolExtensionField[] extensionFields = extensionTable._field;
                                if (extensionFields != null)
                                {
                                    foreach (MappedField mappedField in _importRule.ImpRuleDefinition.MappedFields)
                                    {
                                        if (mappedField.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                                        {
                                            string[] split = mappedField.ExternalFieldName.Split('.');
                                            // Mappings with only two segments add a table to the
                                            // query but never set a value here.
                                            if (split.Length >= 3)
                                            {
                                                // Mappings for other tables are skipped, because
                                                // only the one returned table is compared.
                                                if (string.Compare(split[1], extensionTable.name) == 0)
                                                {
                                                    foreach (Entities.PowerSchool.PowerSchoolExtensionField field in extensionFields)
                                                    {
                                                        if (string.Compare(split[2], field.name) == 0)
                                                        {
                                                            // If several returned fields share the same name,
                                                            // the last one wins.
                                                            row[mappedField.ExternalFieldName] = field.value;
                                                            MqEventLog.LogInformation("Setting field " + mappedField.ExternalFieldName + " to " + field.value + " for student " + studentID);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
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
        /// Reads the PowerSchool settings record's multi-choice value: Student needs "Students",
        /// while Staff and Faculty both need "Staff". Any other category, a missing value or an
        /// exception gives false.
        /// </summary>
        private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            bool shouldImport = false;
            try
            {
                // The settings are read again on every call, so a change takes effect at the next
                // check.
                ConfigurationItem ci = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.PowerSchool);
                MultiChoiceValues chooseTypesToImport = ci.GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_PowerSchool);
                if (chooseTypesToImport != null)
                {
                    // The choices are compared as exact strings.
                    if (type == UserAccount.CategoryEnum.Student)
                    {
                        if (chooseTypesToImport.Values.Contains("Students"))
                        {
                            shouldImport = true;
                        }
                    }
                    else if (type == UserAccount.CategoryEnum.Staff || type == UserAccount.CategoryEnum.Faculty)
                    {
                        if (chooseTypesToImport.Values.Contains("Staff"))
                        {
                            shouldImport = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Stays false when the record has no choices.
            return shouldImport;
        }

        /// <summary>
        /// Creates a new client on every call, and each caller disposes of it with using. The
        /// relative queries such as ws/v1/district are resolved against ServiceURL under Uri rules,
        /// so a path in ServiceURL is kept only if it ends with a slash.
        /// </summary>
        HttpClient GetHttpClient()
        {
            HttpClient client = new System.Net.Http.HttpClient();
            // An empty or malformed ServiceURL makes the Uri constructor throw; the caller's catch
            // handles it.
            client.BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL); //https://pscloudV2.powerschool.com/
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // TryAddWithoutValidation sends the header without checking its format.
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Bearer {0}", _authToken));
            return client;
        }

        /// <summary>
        /// Gives the name used as the staff Location default; a null location gives "".
        /// </summary>
        public static string GetSchoolFullName(VNLocation schoolLoc)
        {
            string fullName = "";
            if (schoolLoc != null)
            {
                // The argument 3 is passed to ResolveFullName as given.
                fullName = schoolLoc.ResolveFullName(3);
            }
            return fullName;
        }
    }
}
