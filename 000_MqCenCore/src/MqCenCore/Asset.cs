using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A resource: a record of the resources project. Its actions are linked in [tblActRes]
    /// ([nActID], [nResID], [nResStatus]: the status the resource goes to when they run).
    /// </summary>
    public partial class Asset
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(3000, "Status");
            public static readonly DeclaredDtsField Expiry_Date = new DeclaredDtsField(3001, "Expiry_Date");
            public static readonly DeclaredDtsField Requested_Status = new DeclaredDtsField(3002, "Requested_Status");
        }

        public VNProject Project { get; private set; }
        public int ID { get; private set; }

        public Asset(VNProject project, int id)
        {
            Project = project;
            ID = id;
        }

        /// <summary>
        /// Sets the resource's status (4 provisioned, 5 deprovisioned, 9 being deprovisioned).
        /// </summary>
        public void SetProvisioningStatus(int status)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            values.Add(DtsFields.Status, status, "");
            new DtsRecord(Project, ID).Update(values);
        }

        /// <summary>
        /// The IDs of the actions linked to the resource for that status; 0 gives them all.
        /// </summary>
        public int[] GetDefinedActionIDs(int resourceStatus)
        {
            return Project.DataStore(VNDataStore.DataStoreType.main).Execute_GetIDs("SELECT [nActID] FROM [tblActRes] WHERE [nResID] = @p0 AND (@p1 = 0 OR [nResStatus] = @p1)", ID, resourceStatus);
        }
    }
}
