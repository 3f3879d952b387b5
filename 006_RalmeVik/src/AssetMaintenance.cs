using System;
using System.Data;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RalmeVik
{
    /// <summary>
    /// Fills in what the assets of the asset project lack from their asset type ([tblAssetTypes]).
    /// </summary>
    internal class AssetMaintenance
    {
        private readonly MqCensusSessionCore _session;

        public AssetMaintenance(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Assets without a cost take the cost of their asset type, matched by the type's name.
        /// </summary>
        public void SetAssetTypeCost()
        {
            VNDataStore ds = _session.Projects.Get(VNProject.ProjTemplate.AssetManager).DataStore(VNDataStore.DataStoreType.main);
            int count = ds.Execute("UPDATE [tblDts] SET [Cost] = (SELECT t.[Cost] FROM [tblAssetTypes] t WHERE t.[Name] = [tblDts].[Asset_Type]) " +
                "WHERE [Cost] IS NULL AND [Asset_Type] IN (SELECT [Name] FROM [tblAssetTypes] WHERE [Cost] IS NOT NULL)");
            MqEventLog.LogInformation("AssetMaintenance.SetAssetTypeCost: " + count + " assets took their asset type's cost.");
        }

        /// <summary>
        /// Writes a value to one record of the project.
        /// </summary>
        internal static void Set(VNProject project, int id, Field field, object value)
        {
            FieldValueCollection values = new FieldValueCollection(project);
            values.Add(field, value, "");
            project.Records.Update(new[] { id }, values);
        }
    }

    /// <summary>
    /// Keeps each asset's warranty end date at its purchase date plus its warranty period.
    /// </summary>
    internal class WarrantyInfoUpdater
    {
        private readonly VNProject _project;

        public WarrantyInfoUpdater(VNProject assetProject)
        {
            _project = assetProject;
        }

        public void Update()
        {
            int count = 0;
            DataTable dt = _project.Records.Get("[Purchase_Date] IS NOT NULL AND [Warranty_Months] > 0", "nID", Asset.DtsFields.Purchase_Date.Name, Asset.DtsFields.Warranty_Months.Name, Asset.DtsFields.Warranty_End_Date.Name);
            foreach (DataRow dr in dt.Rows)
            {
                DateTime end = dr.GetD(Asset.DtsFields.Purchase_Date.Name).Date.AddMonths(dr.GetL(Asset.DtsFields.Warranty_Months.Name));
                if (dr.GetD(Asset.DtsFields.Warranty_End_Date.Name) != end)
                {
                    AssetMaintenance.Set(_project, dr.GetL("nID"), Asset.DtsFields.Warranty_End_Date, end);
                    count++;
                }
            }
            MqEventLog.LogInformation("WarrantyInfoUpdater.Update: " + count + " warranty end dates set.");
        }
    }

    /// <summary>
    /// Straight-line depreciation of the assets: the current value falls from the cost at purchase
    /// to zero at the end of the useful life.
    /// </summary>
    internal class DepreciationCalculator
    {
        private readonly MqCensusSessionCore _session;

        public DepreciationCalculator(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void Calculate()
        {
            int count = 0;
            VNProject project = _session.Projects.Get(VNProject.ProjTemplate.AssetManager);
            DataTable dt = project.Records.Get("[Cost] IS NOT NULL AND [Purchase_Date] IS NOT NULL AND [Useful_Life_Years] > 0", "nID", Asset.DtsFields.Cost.Name, Asset.DtsFields.Purchase_Date.Name, Asset.DtsFields.Useful_Life_Years.Name, Asset.DtsFields.Current_Value.Name);
            foreach (DataRow dr in dt.Rows)
            {
                double cost = Convert.ToDouble(dr[Asset.DtsFields.Cost.Name]);
                double years = Math.Max(0, (DateTime.Today - dr.GetD(Asset.DtsFields.Purchase_Date.Name).Date).TotalDays / 365.25);
                double value = Math.Round(Math.Max(0, cost * (1 - years / dr.GetL(Asset.DtsFields.Useful_Life_Years.Name))), 2);
                object current = dr[Asset.DtsFields.Current_Value.Name];
                if (current is DBNull || Math.Abs(Convert.ToDouble(current) - value) >= 0.005)
                {
                    AssetMaintenance.Set(project, dr.GetL("nID"), Asset.DtsFields.Current_Value, value);
                    count++;
                }
            }
            MqEventLog.LogInformation("DepreciationCalculator.Calculate: " + count + " current values set.");
        }
    }

    /// <summary>
    /// The asset maintenance tasks of the organizational units ([tblMaintenanceTasks]): a task marks the
    /// assets of its organization (and asset type, when set) as due for maintenance every Interval_Days.
    /// </summary>
    internal class OrganizationalUnitCollection
    {
        private readonly MqCensusSessionCore _session;

        public OrganizationalUnitCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Runs each task whose interval has passed since its last run, and records the run.
        /// </summary>
        public void ExecuteAssetMaintenanceTasks()
        {
            VNDataStore ds = _session.Projects.Get(VNProject.ProjTemplate.AssetManager).DataStore(VNDataStore.DataStoreType.main);
            foreach (DataRow task in ds.ExecuteQuery("SELECT * FROM [tblMaintenanceTasks] WHERE [Interval_Days] > 0").Tables[0].Rows)
            {
                if (task.GetD("Last_Run").AddDays(task.GetL("Interval_Days")) > DateTime.Now)
                    continue;
                int count = ds.Execute("UPDATE [tblDts] SET [Maintenance_Due] = @p0 WHERE [Organization] = @p1 AND (@p2 = '' OR [Asset_Type] = @p2)", DateTime.Today, task.GetL("Organization"), VNDataRow.Get(task, "Asset_Type"));
                ds.Execute("UPDATE [tblMaintenanceTasks] SET [Last_Run] = @p0 WHERE [nID] = @p1", DateTime.Now, task.GetL("nID"));
                MqEventLog.LogInformation("OrganizationalUnitCollection: task '" + VNDataRow.Get(task, "Name") + "' marked " + count + " assets due for maintenance.");
            }
        }
    }
}
