using System.Collections.Generic;
using System.Collections.Specialized;
using MqUtilsNET;
using Newtonsoft.Json;
using VNDBUtils;

namespace MqCenCore
{
    public partial class VNProject
    {
        public VNDataStoreCollection VNDataStores
        {
            get { return new VNDataStoreCollection(this); }
        }
    }

    /// <summary>
    /// A query narrowing choice lists by the user's context; the web service adds none.
    /// </summary>
    public class ContextQuery
    {
    }

    /// <summary>
    /// The choice lists of fields: the rows of their choice tables.
    /// </summary>
    public class ChoiceListUtils
    {
        private readonly MqCensusSessionCore _session;
        private readonly int _projectID;
        private readonly int _fieldID;

        public ChoiceListUtils(MqCensusSessionCore session, int projectID, int fieldID)
        {
            _session = session;
            _projectID = projectID;
            _fieldID = fieldID;
        }

        /// <summary>
        /// The statement listing every row of the choice table; null when its datastore has no such table.
        /// The query string, context queries and first record number are kept for the callers' form.
        /// </summary>
        public static SQLStatement GetSQLForChoiceTable(MqCensusSessionCore session, VNProject project, ChoiceTable table, NameValueCollection queryString, List<ContextQuery> contextQueries, ref int firstRecNum)
        {
            if (!table.Exists())
            {
                MqEventLog.LogWarning("ChoiceListUtils: " + table.ChoicesDataStore.FileName + " has no choice table '" + table.Name + "'");
                return null;
            }
            return new SQLStatement("SELECT * FROM [" + table.Name + "]");
        }

        /// <summary>
        /// The rows (JSON) of the field's choice table, or of the table the query string names (TBL, DS) when
        /// the field has none; "" when there is no such table.
        /// </summary>
        public string GetJsonForChoiceTable(NameValueCollection queryString)
        {
            VNProject project = _session.OpenProject(_projectID);
            Field field = _fieldID > 0 ? project.Fields.GetField(_fieldID) : null;
            ChoiceTable table = field != null && field.ChoiceTable_DSType != default(VNDataStore.DataStoreType)
                ? new ChoiceTable(field, project.VNDataStores)
                : new ChoiceTable(queryString["TBL"], (VNDataStore.DataStoreType)queryString["DS"].IfNullL(), project.VNDataStores);
            int firstRecNum = 0;
            SQLStatement statement = GetSQLForChoiceTable(_session, project, table, queryString, new List<ContextQuery>(), ref firstRecNum);
            return statement == null ? "" : JsonConvert.SerializeObject(table.ChoicesDataStore.ExecuteQuery(statement.GetSQL()).Tables[0]);
        }
    }
}
