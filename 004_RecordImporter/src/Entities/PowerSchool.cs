/*
 * Classes that mirror the JSON of the PowerSchool responses the importer reads: the district,
 * pages of schools, students and staff, and one student's extension table. Each page nests three
 * levels deep (a container, then a list holder, then the detail records), matching the nested JSON
 * keys. Property names carry the JSON keys as spelled, in snake_case, so renaming one changes the
 * key it matches and the column name it produces. Every leaf value is a string, so numbers and
 * dates reach the table as the text the service sent.
 */
using System.Collections.Generic;

// The JSON of the PowerSchool SIS API (ws/v1), as the importer reads it. String, value and object
// properties become columns of the import table (dotted paths; "Item" is a list's first element).
namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>
    /// The district response holds one detail object under "district", not a list.
    /// </summary>
    public class PowerSchoolDistrictContainer
    {
        public PowerSchoolDistrictDetail district { get; set; }
    }

    public class PowerSchoolDistrictDetail
    {
        public string id { get; set; }
        public string name { get; set; }
        public string uuid { get; set; }
    }

    /// <summary>
    /// A page of ws/v1/district/school: {"schools":{"school":[...]}}; past the last page the list is absent.
    /// </summary>
    public class PowerSchoolSchoolContainer
    {
        public PowerSchoolSchoolList schools { get; set; }
    }

    public class PowerSchoolSchoolList
    {
        /// <summary>
        /// Null, rather than an empty list, past the last page, so check it for null before reading
        /// its count.
        /// </summary>
        public List<PowerSchoolSchoolDetail> school { get; set; }
    }

    public class PowerSchoolSchoolDetail
    {
        public string id { get; set; }
        public string name { get; set; }
        public string school_number { get; set; }
        /// <summary>
        /// Only the physical address is read, so its columns come out as paths such as
        /// addresses.physical.city.
        /// </summary>
        public PowerSchoolAddresses addresses { get; set; }
    }

    public class PowerSchoolAddresses
    {
        public PowerSchoolAddress physical { get; set; }
    }

    public class PowerSchoolAddress
    {
        public string street { get; set; }
        public string city { get; set; }
        public string state_province { get; set; }
        public string postal_code { get; set; }
    }

    /// <summary>
    /// Shared by the student and staff records, so a change here changes the name columns of both
    /// imports.
    /// </summary>
    public class PowerSchoolName
    {
        public string first_name { get; set; }
        public string middle_name { get; set; }
        public string last_name { get; set; }
    }

    /// <summary>
    /// A page of a school's students: {"students":{"student":[...]}}, with the expansions asked for.
    /// </summary>
    public class PowerSchoolStudentContainer
    {
        public PowerSchoolStudentList students { get; set; }
    }

    public class PowerSchoolStudentList
    {
        public List<PowerSchoolStudentDetail> student { get; set; }
    }

    public class PowerSchoolStudentDetail
    {
        public string id { get; set; }
        public string local_id { get; set; }
        public string student_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolDemographics demographics { get; set; }
        public PowerSchoolSchoolEnrollment school_enrollment { get; set; }
        public PowerSchoolContactInfo contact_info { get; set; }
        /// <summary>
        /// The home room sits under schedule_setup, one level below the student, so its column is
        /// schedule_setup.home_room.
        /// </summary>
        public PowerSchoolScheduleSetup schedule_setup { get; set; }
    }

    public class PowerSchoolDemographics
    {
        public string gender { get; set; }
        /// <summary>
        /// Kept as text, so the date goes into its column exactly as the service wrote it.
        /// </summary>
        public string birth_date { get; set; }
    }

    public class PowerSchoolSchoolEnrollment
    {
        public string enroll_status { get; set; }
        public string grade_level { get; set; }
        public string school_id { get; set; }
    }

    public class PowerSchoolContactInfo
    {
        public string email { get; set; }
    }

    public class PowerSchoolScheduleSetup
    {
        public string home_room { get; set; }
    }

    /// <summary>
    /// A page of a school's staff: {"staffs":{"staff":[...]}}.
    /// </summary>
    public class PowerSchoolStaffContainer
    {
        public PowerSchoolStaffList staffs { get; set; }
    }

    public class PowerSchoolStaffList
    {
        public List<PowerSchoolStaffDetail> staff { get; set; }
    }

    public class PowerSchoolStaffDetail
    {
        public string id { get; set; }
        public string local_id { get; set; }
        /// <summary>
        /// Both user names are kept, so a staff member can have an admin and a teacher user name in
        /// two separate columns.
        /// </summary>
        public string admin_username { get; set; }
        public string teacher_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolStaffEmails emails { get; set; }
        public PowerSchoolSchoolAffiliations school_affiliations { get; set; }
    }

    public class PowerSchoolStaffEmails
    {
        public string work_email { get; set; }
    }

    public class PowerSchoolSchoolAffiliations
    {
        /// <summary>
        /// A list, so only the first affiliation becomes columns, for example
        /// school_affiliations.school_affiliation.Item.type; a staff member's other schools do not
        /// reach the table.
        /// </summary>
        public List<PowerSchoolSchoolAffiliation> school_affiliation { get; set; }
    }

    /// <summary>
    /// A staff member's tie to a school; type 1 is a teacher.
    /// </summary>
    public class PowerSchoolSchoolAffiliation
    {
        public string school_id { get; set; }
        public string type { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// ws/v1/student/{id}?extensions=...: {"student":{"_extension_data":{"_table_extension":{"name":..,"_field":[{"name","value"}]}}}}.
    /// </summary>
    public class PowerSchoolStudentExt
    {
        public PowerSchoolStudentExtDetail student { get; set; }
    }

    public class PowerSchoolStudentExtDetail
    {
        public string id { get; set; }
        /// <summary>
        /// The leading underscore matches the JSON key, so the property name cannot be changed
        /// without breaking the match.
        /// </summary>
        public PowerSchoolExtensionData _extension_data { get; set; }
    }

    public class PowerSchoolExtensionData
    {
        public PowerSchoolExtensionTable _table_extension { get; set; }
    }

    public class PowerSchoolExtensionTable
    {
        public string name { get; set; }
        /// <summary>
        /// Each extension value comes as a name and value pair rather than as its own property, so
        /// a field is picked out by matching its name.
        /// </summary>
        public PowerSchoolExtensionField[] _field { get; set; }
    }

    public class PowerSchoolExtensionField
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
