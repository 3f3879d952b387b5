using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RalmeVik
{
    /// <summary>
    /// An installation: a record of the software project.
    /// </summary>
    internal class SWInstallation
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Asset_Type = new DeclaredDtsField(7000, "Asset_Type");
        }
    }

    /// <summary>
    /// The installations of the software project. An installation of an asset type is allocated one
    /// of the software asset instances of that type ([tblAssetInstances]) through [tblAllocations].
    /// </summary>
    internal class SWInstallationsCollection
    {
        private readonly VNDataStore _ds;

        /// <summary>
        /// The flag is kept for the callers' form; the installations are read when reconciled.
        /// </summary>
        public SWInstallationsCollection(MqCensusSessionCore session, bool load)
        {
            _ds = session.Projects.Get(VNProject.ProjTemplate.SoftwareManager).DataStore(VNDataStore.DataStoreType.main);
        }

        /// <summary>
        /// Releases the allocations no longer backed by an installation the condition selects (of the
        /// instance's asset type), then allocates the free instances of each asset type to that type's
        /// unallocated installations, in ID order, as far as the instances last.
        /// </summary>
        public void ReconcileWithAssetInstances(string where)
        {
            string selected = "(SELECT * FROM [tblDts] WHERE " + where + ")";
            int released = _ds.Execute("DELETE FROM [tblAllocations] WHERE NOT EXISTS (SELECT 1 FROM " + selected + " d JOIN [tblAssetInstances] i ON i.[Asset_Type] = d.[Asset_Type] " +
                "WHERE d.[nID] = [tblAllocations].[Installation] AND i.[nID] = [tblAllocations].[Asset_Instance])");
            Dictionary<string, Queue<int>> free = _ds.ExecuteQuery("SELECT [nID], [Asset_Type] FROM [tblAssetInstances] WHERE [nID] NOT IN (SELECT [Asset_Instance] FROM [tblAllocations]) ORDER BY [nID]")
                .Tables[0].Rows.Cast<DataRow>().GroupBy(r => VNDataRow.Get(r, "Asset_Type")).ToDictionary(g => g.Key, g => new Queue<int>(g.Select(r => r.GetL("nID"))));
            int allocated = 0, unallocated = 0;
            foreach (DataRow inst in _ds.ExecuteQuery("SELECT [nID], [Asset_Type] FROM " + selected + " WHERE [nID] NOT IN (SELECT [Installation] FROM [tblAllocations]) ORDER BY [nID]").Tables[0].Rows)
            {
                if (free.TryGetValue(VNDataRow.Get(inst, "Asset_Type"), out Queue<int> instances) && instances.Count > 0)
                {
                    _ds.Execute("INSERT INTO [tblAllocations] ([Asset_Instance], [Installation]) VALUES (@p0, @p1)", instances.Dequeue(), inst.GetL("nID"));
                    allocated++;
                }
                else
                    unallocated++;
            }
            MqEventLog.LogInformation("SWInstallationsCollection.ReconcileWithAssetInstances: " + released + " allocations released, " + allocated + " made, " + unallocated + " installations without a free instance.");
        }
    }
}
