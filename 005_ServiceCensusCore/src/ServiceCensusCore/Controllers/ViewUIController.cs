/*
 * Redirects browsers to view resources: the localized script for a view in the culture taken from
 * the UI_CONTEXT global setting, and a report link for the view named in the request URL.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Web;
using System.Web.Mvc;
using VNDBUtils;
using static MqCenCore.ConfigurationItemManager;

namespace ServiceCensusCore.Controllers
{
	public class ViewUIController : Controller
	{
		#region UserControl 

		[HttpGet]
		public ActionResult GetResources(string view)
		{
			try
			{
				MqEventLog.LogInformation($"ViewUIController.GetResources, View:{view}");

				string culture = GlobalVariables.Get(Setting.UI_CONTEXT.ToString());
				culture = MqCenCore.Localization.ExtractCulture(culture);
				// The script name repeats the culture; for culture 'fr-FR' the file is
				// 'Resourcesv.fr-FR.js' inside a 'localization/fr-FR' folder under the view.
				return Redirect(URI.Combine(new string[] { "/connect", view, "localization" , culture, "Resourcesv." + culture + ".js" }));
			}
			catch (Exception er)
			{
				MqEventLog.LogError(er);
				// Errors give an empty content response instead of a redirect.
				return Content("");
			}
		}

		[HttpGet]
		public ActionResult ViewReport(int rptID)
		{
			try
			{
				MqEventLog.LogInformation("Report :" + rptID);
				string redirURL = "";

				MqCenCore.WebViewURL wvURL = new MqCenCore.WebViewURL (HttpContext.Request);

				MqCensusSessionCore sess = WebSessionProxy.Get(Request);
				WebView currentView = wvURL.GetView(sess);

				if (currentView != null)
				{
					Report rpt = currentView.GetReport(rptID);
					if (rpt != null)
					{
						redirURL = "";
					}
				}

				// Runs only when no exception was thrown; the catch closes the proxied session
				// instead.
				WebSessionProxy.OnEndRequest(Request);
				return Redirect(redirURL);
			}
			catch (Exception er)
			{
				MqEventLog.LogError(er);
				WebSessionProxy.Close(Request);
				return Content("");
			}
		}

		#endregion
	}
}
