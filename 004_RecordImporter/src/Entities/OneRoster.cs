using System.Collections.Generic;

// The JSON of the OneRoster v1.1 service, as the importer reads it. String, value and object
// properties become columns of the import table (dotted paths; "Item" is a list's first element).
namespace RecordImporter.Entities.OneRoster
{
    /// <summary>
    /// A page of ims/oneroster/v1p1/schools: {"orgs":{"school":[...]}}; past the last page the list is empty or absent.
    /// </summary>
    public class OneRosterSchoolContainer
    {
        public OneRosterSchoolList orgs { get; set; }
    }

    public class OneRosterSchoolList
    {
        public List<OneRosterSchoolDetail> school { get; set; }
    }

    public class OneRosterSchoolDetail
    {
        public string sourceId { get; set; }
        public string status { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string identifier { get; set; }
        public OneRosterSchoolMetadata metadata { get; set; }
    }

    public class OneRosterSchoolMetadata
    {
        public string city { get; set; }
    }

    /// <summary>
    /// A page of a school's students: {"users":{"student":[...]}}.
    /// </summary>
    public class OneRosterStudentContainer
    {
        public OneRosterStudentList users { get; set; }
    }

    public class OneRosterStudentList
    {
        public List<OneRosterStudentDetail> student { get; set; }
    }

    /// <summary>
    /// A page of a school's teachers: {"users":{"staff":[...]}}.
    /// </summary>
    public class OneRosterStaffContainer
    {
        public OneRosterStaffList users { get; set; }
    }

    public class OneRosterStaffList
    {
        public List<OneRosterStaffDetail> staff { get; set; }
    }

    public class OneRosterUserDetail
    {
        public string sourceId { get; set; }
        public string status { get; set; }
        public string enabledUser { get; set; }
        public string role { get; set; }
        public string username { get; set; }
        public string identifier { get; set; }
        public string givenName { get; set; }
        public string familyName { get; set; }
        public string email { get; set; }
        public List<OneRosterOrgRef> orgs { get; set; }
        public OneRosterUserMetadata metadata { get; set; }
    }

    public class OneRosterStudentDetail : OneRosterUserDetail
    {
    }

    public class OneRosterStaffDetail : OneRosterUserDetail
    {
    }

    public class OneRosterOrgRef
    {
        public string sourceId { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// The service's own extension of a user, e.g. the homeroom.
    /// </summary>
    public class OneRosterUserMetadata
    {
        public string homeroom { get; set; }
    }
}
