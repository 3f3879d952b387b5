/*
 * Pulls schools, teachers and students from a OneRoster v1.1 REST service into a user import rule.
 * Import pages through the schools 100 at a time. For each school it matches or creates a location
 * with AddLocation, then imports staff and students as ShouldImport allows. Each of those pages
 * through the school's users, turns each page into a DataTable, adjusts it with
 * OneRosterDataConverter and imports it into a built-in group. Every request uses a client from
 * GetHttpClient carrying the bearer token given at construction, and the totals collect counts
 * across all schools.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter.Entities.OneRoster;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using VNDBUtils;
using static MqCenCore.UserAccount;

namespace RecordImporter
{
    public class OneRosterImporter
    {
        private MqCensusSessionCore _session;
        /// <summary>
        /// Students imported across all schools; ImportStudents adds each school's count and Import
        /// logs the sum. Import does not reset it, so a second run on one instance adds to the
        /// earlier total.
        /// </summary>
        private int _totalStudents;
        /// <summary>
        /// Staff counterpart of _totalStudents, added to by ImportStaff.
        /// </summary>
        private int _totalStaff;
        /// <summary>
        /// Shared by every school and by both user kinds. ImportStaff and ImportStudents call Reset
        /// on it before their pages.
        /// </summary>
        private UserImportRule _importRule;
        /// <summary>
        /// Sent as the Bearer credential on every request.
        /// </summary>
        private string _authToken = "";

        public OneRosterImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }

        /// <summary>
        /// Requests run one at a time: a school's staff and students finish before the next school,
        /// and the next page of schools is fetched only after the current page is done. A failed
        /// schools request throws, so the catch logs it and FinalizeImport is skipped. Failures
        /// inside ImportStaff or ImportStudents are caught there, and the school loop carries on.
        /// </summary>
        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("Getting schools, students and staff", MqEventLog.EventLogLevel.Informational, "Import");
                using HttpClient httpClientOR = GetHttpClient();
                string strQuery = "";

                // Called once before any page, paired with FinalizeImport(1) after the last one.
                _importRule.ImpRuleDefinition.InitializeImport(true);
                int intCurrentOffset = 0;
                bool boolMoreRecords = true;
                while (boolMoreRecords)
                {
                    // The offset grows by 100 per pass whatever the page size. For example, 250
                    // schools are read at offsets 0, 100 and 200, and the empty reply at 300 ends
                    // the loop; a partial page alone does not stop paging.
                    strQuery = $"ims/oneroster/v1p1/schools?limit=100&offset={intCurrentOffset}";
                    MqEventLog.LogInformation("strQuery=" + strQuery, MqEventLog.EventLogLevel.Informational, "Import");
                    var resOrg = await httpClientOR.GetAsync(strQuery).ConfigureAwait(false);
                    if (resOrg.IsSuccessStatusCode)
                    {
                        var strSchools = await resOrg.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("schoolsString=" + strSchools, MqEventLog.EventLogLevel.Informational, "Import");
                        OneRosterSchoolContainer schools = JsonConvert.DeserializeObject<OneRosterSchoolContainer>(strSchools);
                        if (schools != null)
                        {
                            // Paging ends on the first page whose school list is absent or empty,
                            // and on a body with no container (else below).
                            if (schools.orgs.school == null || schools.orgs.school.Count == 0)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + schools.orgs.school.Count + "schools", MqEventLog.EventLogLevel.Informational, "Import");
                                foreach (OneRosterSchoolDetail school in schools.orgs.school)
                                {
                                    // A null location (no metadata, or a failed add) still lets
                                    // both imports run; students then keep their source location
                                    // values.
                                    VNLocation schoolLocation = AddLocation(school);

                                    // Teacher is checked against the "Staff" choice in
                                    // ShouldImport. Staff are imported before students for each
                                    // school.
                                    if (ShouldImport(UserAccount.CategoryEnum.Teacher))
                                        await ImportStaff(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    else
                                        MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to", MqEventLog.EventLogLevel.Informational);

                                    if (ShouldImport(UserAccount.CategoryEnum.Student))
                                        await ImportStudents(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    else
                                        MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to", MqEventLog.EventLogLevel.Informational);
                                }
                            }
                        }
                        else
                            boolMoreRecords = false;
                    }
                    else
                        throw new Exception(resOrg.StatusCode.ToString());

                    intCurrentOffset += 100;
                }
                _importRule.ImpRuleDefinition.FinalizeImport(1);
                MqEventLog.LogInformation("Total students found=" + _totalStudents + " and staff=" + _totalStaff, MqEventLog.EventLogLevel.Informational, "Import");

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the location found by the school's name. Otherwise it adds a school under a city
        /// under the default country, built from the school's metadata. Returns null when nothing
        /// matches and there is no metadata, when the add gives no positive ID, or on any
        /// exception.
        /// </summary>
        private VNLocation AddLocation(OneRosterSchoolDetail school)
        {
            VNLocation vnLoc = null;
            try
            {
                VNDBUtils.Field fieldLoc = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                MqEventLog.LogInformation("looking for location " + school.name, MqEventLog.EventLogLevel.Informational, "AddLocation");
                // Matches by school name alone; a found location is returned as is, without
                // checking its city or country.
                VNLocation existingLoc = _session.Locations.FindMatchOrCreateInLevel(school.name, null, fieldLoc, false);
                if (existingLoc == null)
                {
                    MqEventLog.LogInformation("location not found, so create one", MqEventLog.EventLogLevel.Informational, "AddLocation");

                    if (school.metadata != null)
                    {
                        string defaultCountry = DefaultCountry();
                        VNLocation newCountry = new VNLocation(_session, 0) { ShortName = defaultCountry, Level = VNLocation.LevelEnum.Country, Status = Role.Status.Active };
                        newCountry.SetParentID(0);
                        // The country, and the city under it, are reused when one with this name
                        // exists; only a missing one is added.
                        int countryID = _session.Locations.FindMatchOrCreateInLevel(defaultCountry, null, fieldLoc)?.ID ?? newCountry.Add();

                        // Needs metadata.city; the parent link uses the country's id.
                        VNLocation newCity = new VNLocation(_session, 0) { ShortName = school.metadata.city, Level = VNLocation.LevelEnum.City, Country=defaultCountry, Status = Role.Status.Active };
                        newCity.SetParentID(countryID);
                        int cityID = _session.Locations.FindMatchOrCreateInLevel(school.metadata.city ?? "", _session.Locations.Get(countryID), fieldLoc)?.ID ?? newCity.Add();
                        
                        VNLocation newSchool = new VNLocation(_session, 0) { ShortName = school.name, Level = VNLocation.LevelEnum.School, Country=defaultCountry, City=school.metadata.city, Status = Role.Status.Active };
                        newSchool.SetParentID(cityID);
                        // The school is always added in this branch, since the name lookup above
                        // found nothing.
                        int schoolID = newSchool.Add();
                        if (schoolID > 0)
                        {
                            vnLoc = _session.Locations.Get(schoolID);
                        }
                    }
                    else
                        MqEventLog.LogWarning("metadata is null and there is no location information on which to base a new location");

                }
                else
                {
                    MqEventLog.LogInformation("Found location " + existingLoc.ID, MqEventLog.EventLogLevel.Informational, "AddLocation");
                    vnLoc = existingLoc;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return vnLoc;
        }

        /// <summary>
        /// Returns true only when the OneRoster settings' TypesToImport choices include "Students"
        /// for a student, or "Staff" for a teacher or staff member. Any other category, missing
        /// choices or an exception gives false. Settings are read on every call, so each school
        /// checks them again.
        /// </summary>
        private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            bool import = false;
            try
            {
                ConfigurationItem itmPrefs = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.OneRoster);
                MultiChoiceValues v = itmPrefs.GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_OneRoster);
                if (v != null)
                {
                    if (type == UserAccount.CategoryEnum.Student)
                    {
                        if (v.Values.Contains("Students"))
                            import = true;
                    }

                    else if (type == UserAccount.CategoryEnum.Teacher || type == UserAccount.CategoryEnum.Staff)
                    {
                        if (v.Values.Contains("Staff"))
                            import = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return import;
        }
        /// <summary>
        /// The country that new locations go under, used both as the country-level location and as
        /// the Country of new cities and schools.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Pages one school's students 100 at a time until an empty or unreadable page. Each page
        /// is converted to rows, given Student as its category default, rewritten for the school
        /// location and imported into the Students group. A failed status throws and the catch ends
        /// this school's students, so SetLastRunData is skipped and the count is not added to the
        /// total.
        /// </summary>
        private async Task ImportStudents(OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Students", MqEventLog.EventLogLevel.Informational, "ImportStudents");
                // Clears state left on the shared rule by the previous school or by ImportStaff,
                // which runs first.
                _importRule.Reset();
                using HttpClient httpClientOR = GetHttpClient();
                int studentCount = 0;

                int intCurrentOffset = 0;
                bool boolMoreRecords = true;

                MqEventLog.LogInformation("Getting Students for " + school.name, MqEventLog.EventLogLevel.Informational, "ImportStudents");

                while (boolMoreRecords)
                {
                    string strQuery= $"ims/oneroster/v1p1/schools/{school.sourceId}/students?limit=100&offset={intCurrentOffset}";
                    MqEventLog.LogInformation("strQuery=" + strQuery, MqEventLog.EventLogLevel.Informational, "ImportStudents");
                    var resUsers = await httpClientOR.GetAsync(strQuery).ConfigureAwait(false);
                    if (resUsers.IsSuccessStatusCode)
                    {
                        var strStudents = await resUsers.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("studentString length=" + strStudents.Length, MqEventLog.EventLogLevel.Informational, "ImportStudents");
                        OneRosterStudentContainer assts = JsonConvert.DeserializeObject<OneRosterStudentContainer>(strStudents);
                        if (assts != null)
                        {
                            List<OneRosterStudentDetail> kids = assts.users.student;
                            if (kids == null || kids.Count == 0)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + kids.Count + "students", MqEventLog.EventLogLevel.Informational, "ImportStudents");
                                // Holds this page's count only; each page replaces it.
                                _importRule.ImpRuleDefinition.TotalProcessed = kids.Count;
                                ImportToDataTableConverter conv = new ImportToDataTableConverter(null);
                                conv.ConvertPropertiesInLowerLevels = true;
                                // we have to use our own converter since the passwords are stored in secure data
                                DataTable records = conv.Convert<OneRosterStudentDetail>(kids, _importRule.ImpRuleDefinition);
                                // Set on every page before the Import call, so each page carries
                                // Student even though ImportStaff sets Staff on the same rule
                                // definition.
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString() );

                                OneRosterDataConverter DC = new OneRosterDataConverter();
                                // Passing the school location makes the converter overwrite each
                                // row's location and clear a non-empty homeroom teacher.
                                DC.ConvertAll(records, _session, _importRule.ImpRuleDefinition, schoolLocation);
                        
                                // students go into the Students group
                                _importRule.Import(records, new[] { UserGroup.BuiltinGroups.Students.Name }); 
                                studentCount += kids.Count;
                            }
                        }
                        else
                            boolMoreRecords = false;
                    }
                    else
                        throw new Exception(resUsers.StatusCode.ToString());


                    intCurrentOffset += 100;
                }
                // importRule is the same definition as _importRule.ImpRuleDefinition, so the rule
                // is marked run once per school, and again by ImportStaff.
                importRule.SetLastRunData(1);
                _totalStudents += studentCount;
                MqEventLog.LogInformation("Found " + studentCount + " students at " + school.name, MqEventLog.EventLogLevel.Informational, "ImportStudents");


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Uses the same paging as ImportStudents, against the school's teachers endpoint, with
        /// Staff as the category default and the Teachers group as target.
        /// </summary>
        private async Task ImportStaff(OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Staff", MqEventLog.EventLogLevel.Informational, "ImportStaff");
                _importRule.Reset();
                using HttpClient httpClientOR = GetHttpClient();
                int staffCount = 0;
                

                int intCurrentOffset = 0;
                bool boolMoreRecords = true;
                // Used when school is null, which gives a path of schools/0/teachers.
                string schoolID = "0";
                string schoolName = "district office";
                if (school != null)
                {
                    schoolID = school.sourceId;
                    schoolName = school.name;
                }
                MqEventLog.LogInformation("Getting Staff for " + schoolName, MqEventLog.EventLogLevel.Informational, "ImportStaff");

                while (boolMoreRecords)
                {
                    string strQuery = $"ims/oneroster/v1p1/schools/{schoolID}/teachers?limit=100&offset={intCurrentOffset}";
                    MqEventLog.LogInformation("strQuery=" + strQuery, MqEventLog.EventLogLevel.Informational, "ImportStaff");
                    var resUsers = await httpClientOR.GetAsync(strQuery).ConfigureAwait(false);
                    if (resUsers.IsSuccessStatusCode)
                    {
                        var strStaffs = await resUsers.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("staffString length=" + strStaffs.Length, MqEventLog.EventLogLevel.Informational, "ImportStaff");
                        OneRosterStaffContainer assts = JsonConvert.DeserializeObject<OneRosterStaffContainer>(strStaffs);
                        if (assts != null)
                        {
                            List<OneRosterStaffDetail> vals = assts.users.staff;
                            if (vals == null || vals.Count == 0)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + vals.Count + "staffs", MqEventLog.EventLogLevel.Informational, "ImportStaff");
                                _importRule.ImpRuleDefinition.TotalProcessed = vals.Count;

                                ImportToDataTableConverter conv = new ImportToDataTableConverter(null);
                                conv.ConvertPropertiesInLowerLevels = true;
                                // we have to use our own converter since the passwords are stored in secure data
                                DataTable records = conv.Convert<OneRosterStaffDetail>(vals, _importRule.ImpRuleDefinition);

                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Staff).ToString());

                                OneRosterDataConverter oneRConverter = new OneRosterDataConverter();
                                // No location is passed, so staff rows keep their source location
                                // and homeroom values and only the column conversion runs.
                                oneRConverter.ConvertAll(records, _session, _importRule.ImpRuleDefinition, null);

                                // staffs go into the Teachers group
                                _importRule.Import(records, new[] { UserGroup.BuiltinGroups.Teachers.Name });
                                staffCount += vals.Count;
                            }
                        }
                        else
                            boolMoreRecords = false;
                    }
                    else
                        throw new Exception(resUsers.StatusCode.ToString());

                    intCurrentOffset += 100;
                }
                importRule.SetLastRunData(1);

                _totalStaff += staffCount;
                MqEventLog.LogInformation("Found " + staffCount + " staff at " + schoolName, MqEventLog.EventLogLevel.Informational, "ImportStaff");


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a new client on each call; the caller owns it and disposes it with using. Queries
        /// resolve against ServiceURL, replies are requested as JSON, and the stored token goes in
        /// Bearer authorization.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            HttpClient httpClientOR = new HttpClient { BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL) };
            // Add an Accept header for JSON format.
            httpClientOR.DefaultRequestHeaders.Accept.Clear();
            httpClientOR.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            httpClientOR.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {_authToken}");
            return httpClientOR;
        }

    }
}
