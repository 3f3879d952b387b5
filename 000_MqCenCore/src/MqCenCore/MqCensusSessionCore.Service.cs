using System;
using System.IO;
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        public OrganizationCollection Organizations
        {
            get { return new OrganizationCollection(this); }
        }
    }

    public partial class OrganizationCollection
    {
        /// <summary>
        /// Counts each organization's users and assets into [tblOrganizationKPIs].
        /// </summary>
        public void UpdateKPIs()
        {
            foreach (int id in _session.Census.Execute_GetIDs("SELECT [nID] FROM [tblOrganizations]"))
            {
                object users = _session.Projects.GetUsersProject().DataStore(VNDataStore.DataStoreType.main).ExecuteScalar("SELECT COUNT(*) FROM [tblDts] WHERE [Organization] = @p0", id);
                object assets = _session.Projects.Get(VNProject.ProjTemplate.AssetManager).DataStore(VNDataStore.DataStoreType.main).ExecuteScalar("SELECT COUNT(*) FROM [tblDts] WHERE [Organization] = @p0", id);
                _session.Census.Execute("INSERT OR REPLACE INTO [tblOrganizationKPIs] ([Organization], [Users], [Assets], [Updated]) VALUES (@p0, @p1, @p2, @p3)", id, users, assets, DateTime.Now);
            }
            MqEventLog.LogInformation("OrganizationCollection.UpdateKPIs: the organizations' figures are updated.");
        }
    }

    public partial class VNLocationCollection
    {
        /// <summary>
        /// The install's location import source in the data export folder: one location a line, by
        /// its full name ("Country &gt; City &gt; School").
        /// </summary>
        public const string IMPORT_FILE = "Locations.txt";

        /// <summary>
        /// Adds the locations of the import source that the tree lacks; those it has are found again.
        /// </summary>
        public void Import()
        {
            string file = Path.Combine(VIZORInstallationPaths.DataExportFolder(), IMPORT_FILE);
            if (!File.Exists(file))
            {
                MqEventLog.LogInformation("VNLocationCollection.Import: no " + file + " to import.");
                return;
            }
            Func<int> count = () => Convert.ToInt32(_session.Census.ExecuteScalar("SELECT COUNT(*) FROM [tblLocations]"));
            int before = count();
            foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l != ""))
            {
                if (FindMatchOrCreateInLevel(line, null, UserAccount.DtsFields.Location) == null)
                    new VNLocation(_session, 0) { ShortName = line, Level = VNLocation.LevelEnum.Country, Status = Role.Status.Active }.Add();
            }
            MqEventLog.LogInformation("VNLocationCollection.Import: " + (count() - before) + " locations added from " + file + ".");
        }
    }
}
