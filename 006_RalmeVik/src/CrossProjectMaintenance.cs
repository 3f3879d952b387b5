using System;
using System.Data;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RalmeVik
{
    /// <summary>
    /// Gives each record of a project that carries [Related_Money_Transaction] and has none a
    /// transaction in the money transactions project, linked back through that field.
    /// </summary>
    internal class MoneyTransactionMonitor
    {
        public const int MONEY_PROJECT_ID = 50;
        public static readonly DeclaredDtsField Related_Money_Transaction = new DeclaredDtsField(7010, "Related_Money_Transaction");
        public static readonly DeclaredDtsField Name = new DeclaredDtsField(7011, "Name");
        public static readonly DeclaredDtsField Amount = new DeclaredDtsField(7012, "Amount");
        public static readonly DeclaredDtsField Transaction_Date = new DeclaredDtsField(7013, "Transaction_Date");
        public static readonly DeclaredDtsField Source_Project = new DeclaredDtsField(7014, "Source_Project");
        public static readonly DeclaredDtsField Source_Record = new DeclaredDtsField(7015, "Source_Record");

        public void Process(MqCensusSessionCore session)
        {
            VNProject money = session.Projects.Get(MONEY_PROJECT_ID);
            foreach (VNProject project in session.Projects)
            {
                if (money == null || project.ID == MONEY_PROJECT_ID || !project.DataStore(VNDataStore.DataStoreType.main).ColumnExists("tblDts", Related_Money_Transaction.Name))
                    continue;
                SQLStatementBuilder ssb = new SQLStatementBuilder();
                ssb.AddCondition_IsNull(Related_Money_Transaction);
                DataTable dt = project.Records.Get(ssb.Where);
                foreach (DataRow dr in dt.Rows)
                {
                    FieldValueCollection txn = new FieldValueCollection(money);
                    txn.Add(Name, VNDataRow.Get(dr, Name.Name), "");
                    txn.Add(Amount, VNDataRow.ColumnExists(dr, Amount.Name) ? dr[Amount.Name] : null, "");
                    txn.Add(Transaction_Date, DateTime.Now, "");
                    txn.Add(Source_Project, project.ID, "");
                    txn.Add(Source_Record, dr.GetL("nID"), "");
                    AssetMaintenance.Set(project, dr.GetL("nID"), Related_Money_Transaction, money.Records.Add(txn));
                }
                if (dt.Rows.Count > 0)
                    MqEventLog.LogInformation("MoneyTransactionMonitor.Process: " + dt.Rows.Count + " money transactions created for project " + project.Name + ".");
            }
        }
    }

    /// <summary>
    /// The sample data of the install: the records marked [Is_Sample_Data] = 1 in any project.
    /// </summary>
    internal class SampleData
    {
        public const string IS_SAMPLE_DATA = "Is_Sample_Data";
        private readonly MqCensusSessionCore _session;

        public SampleData(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void Remove()
        {
            foreach (VNProject project in _session.Projects)
            {
                if (!project.DataStore(VNDataStore.DataStoreType.main).ColumnExists("tblDts", IS_SAMPLE_DATA))
                    continue;
                SQLStatementBuilder ssb = new SQLStatementBuilder();
                ssb.AddCondition(IS_SAMPLE_DATA, 1);
                int[] ids = project.Records.GetIDs(ssb);
                foreach (int id in ids)
                    project.Records.Delete(id);
                MqEventLog.LogInformation("SampleData.Remove: " + ids.Length + " sample records removed from project " + project.Name + ".");
            }
        }
    }

    /// <summary>
    /// The user maintenance the service runs on the users project.
    /// </summary>
    internal static class UsersSetupData
    {
        /// <summary>
        /// A user not imported for longer than the delay is flagged as not seen recently and set to
        /// the state; one imported within the delay, or flagged and in that state already, is left alone.
        /// </summary>
        public static void SetUserNotSeenRecently(VNProject project, DataRow dr, int delayMinutes, UserAccount.State state)
        {
            DateTime lastImported = dr.GetD(UserAccount.DtsFields.Last_Imported_Date.Name);
            if (lastImported.AddMinutes(delayMinutes) > DateTime.Now ||
                (dr.GetL(UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently.Name) == 1 && dr.GetL(UserAccount.DtsFields.State.Name) == (int)state))
                return;
            FieldValueCollection values = new FieldValueCollection(project);
            values.Add(UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently, 1, "");
            values.Add(UserAccount.DtsFields.State, (int)state, "");
            project.Records.Update(new[] { dr.GetL(UserAccount.DtsFields.ID.Name) }, values);
            MqEventLog.LogInformation("UsersSetupData: user " + dr.GetL(UserAccount.DtsFields.ID.Name) + " not seen since " + lastImported + " set to " + state + ".", MqEventLog.EventLogLevel.LogbookFunctional);
        }
    }

    /// <summary>
    /// Generates the web views marked [Pending] in [tblWebViews]: a view without a report gets its
    /// default report, named as the view, and the mark is cleared.
    /// </summary>
    internal class WebViewGenerator
    {
        private readonly MqCensusSessionCore _session;

        public WebViewGenerator(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void GeneratePending()
        {
            VNDataStore census = _session.Census;
            foreach (DataRow view in census.ExecuteQuery("SELECT [nID], [Name] FROM [tblWebViews] WHERE [Pending] = 1").Tables[0].Rows)
            {
                census.Execute("INSERT INTO [tblReports] ([ViewID], [Name]) SELECT @p0, @p1 WHERE NOT EXISTS (SELECT 1 FROM [tblReports] WHERE [ViewID] = @p0)", view.GetL("nID"), VNDataRow.Get(view, "Name"));
                census.Execute("UPDATE [tblWebViews] SET [Pending] = 0 WHERE [nID] = @p0", view.GetL("nID"));
                MqEventLog.LogInformation("WebViewGenerator: web view " + VNDataRow.Get(view, "Name") + " generated.");
            }
        }
    }
}
