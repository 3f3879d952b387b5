/*
 * Serves choice lists for project fields in three forms: the SQL that selects them, JSON built by
 * ChoiceListUtils, or JSON of a DataSet produced by running that SQL against the choice table's
 * data store. Each action takes the census session from WebSessionProxy and reads the project ID
 * from the 'Proj' query value. It then resolves the choice table from the 'FID' field ID, or else
 * from the 'TBL' and 'DS' values. A successful request ends with OnEndRequest; an exception closes
 * the proxied session and returns an empty string.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using VNDBUtils;

namespace ServiceCensusCore.Controllers
{
	public class VNChoicesController : Controller
	{
		private const string SESSION_VAR_VEC_SESSION = "VecSessionCore";
		private const string QS_FLD_ID = "FID";
		private const string QS_USER_CONTEXT = "UN";

		/// <summary>
		/// Static, so one list is shared by every request and passed to GetSQLForChoiceTable;
		/// nothing in this class adds to it.
		/// </summary>
		private static List<ContextQuery> _defaultContextQueries = new List<ContextQuery>();

		[AllowAnonymous]
		public string GetSQL()
		{
			string strSQL = "";
			try
			{
				MqCensusSessionCore sess  = WebSessionProxy.Get(Request);
				if (sess != null)
				{
					int projectID = 0;

					if ( ResolveProjectFromURL(ref projectID))
					{
						VNProject proj = sess.OpenProject(projectID);
						VNDBUtils.ChoiceTable choiceTable = LoadChoiceTable(proj);

						if ( choiceTable != null)
						{
							int firstRecNum = 0;
							VNDBUtils.SQLStatement statement = ChoiceListUtils.GetSQLForChoiceTable(sess, proj, choiceTable, Request.QueryString, _defaultContextQueries, ref firstRecNum);
							if ( statement != null)
							{
								strSQL = statement.GetSQL();
							}
						}
						// Reached only when no exception is thrown; on failure the catch closes
						// the whole proxied session instead.
						proj.Close();
					}

					WebSessionProxy.OnEndRequest(Request);
				}
				else
				{
					MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
				}
			}
			catch (System.Exception er)
			{
				MqEventLog.LogError(er);
				WebSessionProxy.Close(Request);
			}
			return strSQL;
		}

		/// <summary>
		/// Prefers the field named by 'FID': a positive ID that resolves to a field whose
		/// choice-table data store type is not the enum's default value builds the table from that
		/// field. Otherwise, for example when FID is absent or the field has the default type, the
		/// table comes from the 'TBL' and 'DS' query values. Errors are logged and give null.
		/// </summary>
		private VNDBUtils.ChoiceTable LoadChoiceTable(VNProject proj)
		{
			ChoiceTable retValue = null;
			try
			{
				Field callingField = null;

				int fieldID = MqCenUtils.IfNullL(Request.QueryString.Get(QS_FLD_ID));
				if (fieldID > 0)
				{
					callingField = proj.Fields.GetField(fieldID);
					if (callingField != null && callingField.ChoiceTable_DSType == default(VNDataStore.DataStoreType))
					{
						callingField = null;
					}
				}

				if (callingField != null)
				{
					retValue = new ChoiceTable(callingField, proj.VNDataStores);
				}
				else
				{
					retValue = LoadChoiceTableFromQS(proj);
				}
			}
			catch (Exception er)
			{
				MqEventLog.LogError(er);
			}
			return retValue;
		}

		public string GetValues()
		{
			string retVal = "";
			try
			{
				MqCensusSessionCore sess = WebSessionProxy.Get(Request);
				if (sess != null)
				{
					int projectID = 0;

					if (ResolveProjectFromURL(ref projectID))
					{
						ChoiceListUtils utils = new ChoiceListUtils(sess, projectID, MqCenUtils.IfNullL(Request.QueryString.Get(QS_FLD_ID)));
						retVal = utils.GetJsonForChoiceTable(Request.QueryString);
					}
					WebSessionProxy.OnEndRequest(Request);
				}
				else
				{
					MqEventLog.LogWarning("VNChoicesController.GetValues - Failed to open session");
				}
			}
			catch (System.Exception er)
			{
				MqEventLog.LogError(er);
				WebSessionProxy.Close(Request);
			}
			return retVal;
		}

		public string GetValues_Simple()
		{
			string retVal = "";
			try
			{
				MqCensusSessionCore sess = WebSessionProxy.Get(Request);
				if (sess != null)
				{
					int projectID = 0;

					if (ResolveProjectFromURL(ref projectID))
					{
						VNProject proj = sess.OpenProject(projectID);
						VNDBUtils.ChoiceTable choiceTable = LoadChoiceTable(proj);

						if (choiceTable != null)
						{
							int firstRecNum = 0;
							VNDBUtils.SQLStatement statement = ChoiceListUtils.GetSQLForChoiceTable(sess, proj, choiceTable, Request.QueryString, _defaultContextQueries, ref firstRecNum);
							if (statement != null)
							{
								string strSQL = statement.GetSQL();
								// Runs the generated SQL on the choice table's own data store, and
								// Json.NET serialises the whole DataSet as an object keyed by
								// table name, with each row as an object.
								System.Data.DataSet recs = choiceTable.ChoicesDataStore.ExecuteQuery(strSQL);
								retVal =  JsonConvert.SerializeObject(recs);
							}
						}
						proj.Close();
					}
					WebSessionProxy.OnEndRequest(Request);
				}
			}
			catch (System.Exception er)
			{
				MqEventLog.LogError(er);
				WebSessionProxy.Close(Request);
			}
			return retVal;
		}

		/// <summary>
		/// Returns true whenever reading 'Proj' does not throw, so a missing value still reports
		/// success with whatever IfNullL yields.
		/// </summary>
		private bool ResolveProjectFromURL(ref int projectID)
		{
			bool retVal = false;
			try
			{
				projectID = MqCenUtils.IfNullL(Request.QueryString.Get("Proj"));
				retVal = true;
			}
			catch (System.Exception er)
			{
				MqEventLog.LogError(er);
			}
			return retVal;
		}

		private ChoiceTable LoadChoiceTableFromQS(VNProject proj)
		{
			ChoiceTable retValue = null;
			try
			{
				string tableName = MqCenUtils.IfNull(Request.QueryString.Get("TBL"));
				// The 'DS' number is cast straight to the data store enum. A table name of ''
				// means no table, and null is returned.
				VNDataStore.DataStoreType tableType = (VNDataStore.DataStoreType)MqCenUtils.IfNullL(Request.QueryString.Get("DS"));

				if (tableName != "")
				{
					retValue = new ChoiceTable(tableName, tableType, proj.VNDataStores);
				}
			}
			catch (Exception er)
			{
				MqEventLog.LogError(er);
			}
			return retValue;
		}
	}
}
