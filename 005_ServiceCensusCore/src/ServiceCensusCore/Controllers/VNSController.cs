/*
 * Looks up the ID of a record in the 'Resources' project whose given field matches a URL. It tries
 * up to six spellings of that URL in order, stopping at the first that yields a non-zero ID.
 * ProcessURL supplies each spelling; an error on one attempt is logged and the next attempt
 * proceeds.
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Services;
using VNDBUtils;

namespace ServiceCensusCore.Controllers
{
	public class VNSController : Controller
	{
		[HttpPost]
		public int GetDTSRecordID(DTSValueToMatch request)
		{
			// Matches the options 0 to 5 that ProcessURL handles; a higher option would throw
			// ArgumentException, which the loop only logs.
			int tryCount = 6;
			int tryID = 0;
			int retValue = 0;
			string initURL = request.value;

			while ( tryID < tryCount && retValue == 0)
			{
				try
				{
					string strURL = ProcessURL(request.value, tryID);

					MqCensusSessionCore sess = WebSessionProxy.Get(Request);
					VNProject proj = sess.OpenProject("Resources", true);

					Field fld = proj.Fields.GetField(request.fieldGID, true);
					// A result of 0 means no match and moves on to the next spelling.
					retValue = proj.Records.GetIDFromURL(strURL, fld);
					proj.Close();

					if (retValue != 0)
						break;
				}
				catch (Exception ex)
				{
					MqEventLog.LogError(ex);
				}
				tryID++;
			}
			WebSessionProxy.OnEndRequest(Request);

			MqEventLog.LogInformation("CustomerDTSRecordID" + retValue.ToString());
			return retValue;
		}

		public string ProcessURL(string url, int option)
		{
			string retValue = "";
			Uri urlFormatted = null;

			if ( url.StartsWith("http://") || url.StartsWith("https://"))
			{				
				urlFormatted = new Uri(url);
			}

			switch (option)
			{
				case 0:
					retValue = url;
					break;
				case 1:
					retValue = urlFormatted != null ? urlFormatted.Host : url;
					break;
				case 2:
					retValue = urlFormatted != null ? urlFormatted.Host + "/connect" : url + "/connect";
					break;
				case 3:
					retValue = urlFormatted != null ? urlFormatted.Host + "/connect/logon.asp" : url + "/connect/logon.asp";
					break;
				case 4:
					retValue = urlFormatted != null ? "https://" + urlFormatted.Host + "/connect" : "https://" + url + "/connect";
					break;
				case 5:
					retValue = urlFormatted != null ? "https://" + urlFormatted.Host + "/connect/logon.asp" : "https://" + url + "/connect/logon.asp";
					break;
				default:
					throw new ArgumentException("Not valid option");
			}
			return retValue;
		}
	}
}
