/*
 * Turns an incoming web-view link into a redirect URL, and reports the next available virtual
 * directory for a user. Both actions open a trusted census session from the service logon info
 * file and close it in a finally block, so the session is released on every path, including
 * exceptions. GetRedirectURL finds the user's view sessions by the token in the link. It reuses
 * one that matches the target view's project and ID, otherwise creates one from the first session
 * found. When any step yields no URL, it falls back to the logon page with the caller's query
 * string.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using VNDBUtils;

namespace ServiceCensusCore.Controllers
{
	public class URLDispatcherController : Controller
	{
		/// <summary>
		/// The fallback already carries a query string, so extra parameters are appended with
		/// '&amp;' rather than '?'.
		/// </summary>
		private static string baseRedirURL = "/connect/logon.asp?UD=1";

		private const string TRUSTED_SESSION_TOKEN = "YOUR_TRUSTED_SESSION_TOKEN";

		/// <summary>
		/// Always answers with a redirect, because GetRedirectURL replaces an empty result with the
		/// logon fallback.
		/// </summary>
		public RedirectResult Index()
		{
			return Redirect(GetRedirectURL());
		}

		private string GetRedirectURL()
		{
			string redirectTo = "";
			string qsToUse = "";
			MqCensusSessionCore sess = new MqCensusSessionCore ();

			try
			{
				// Captured first so the fallback keeps the caller's parameters even if view
				// resolution fails; it is replaced below by a query string that links to the
				// resolved view.
				qsToUse = Request.QueryString.ToString();

				MqCenCore.WebViewURL wvURL = new MqCenCore.WebViewURL (Request);
                MqEventLog.LogInformation ($"wvURL.ViewName={wvURL.ViewName}");

				// An empty view name skips all session work and goes straight to the logon
				// fallback.
				if ( wvURL.ViewName != "")
				{
					VNLogonInfoFile logonInfo = new VNLogonInfoFile (VNLogonInfoFile.GetServiceLogonInfoFile ());
					if ( sess.OpenTrustedSession (logonInfo.User,logonInfo.CenSessionFile,TRUSTED_SESSION_TOKEN ))
					{
						WebView  redirToView = wvURL.GetView (sess);
						qsToUse = wvURL.BuildQSLinkToView (Request.QueryString.ToString(),redirToView);

						ViewSessionMgr viewSessMgr = new ViewSessionMgr (sess);
						if ( !string.IsNullOrEmpty(wvURL.Token) )
						{
							List<ViewSession> usersSessInVD = viewSessMgr.Find(wvURL.Token);
							if ( usersSessInVD != null && usersSessInVD.Count > 0 )
							{
								ViewSession existingSess = null;
								if ( redirToView != null )
								{
									// The project name is compared case-insensitively, so 'Sales'
									// matches 'sales', and the view ID must match as well.
									existingSess = usersSessInVD.Find(x => x.ProjectName.ToLower() == redirToView.Project.Name.ToLower() && x.ViewID == redirToView.ID);
								}

								ViewSessionDispatcher viewSessDisp = new ViewSessionDispatcher(sess, System.Web.HttpContext.Current.Request);
								if (existingSess != null)
								{
									MqEventLog.LogInformation($"Redirecting to existing session view:{existingSess.VDName}");
									redirectTo = viewSessDisp.URL(redirToView, existingSess, qsToUse);

									MqEventLog.LogInformation($"redirURL={redirectTo}");
								}
								else
								{
									// The first of the user's existing sessions is passed as the
									// base for the new one.
									ViewSession newSess = viewSessMgr.Create(usersSessInVD[0], redirToView, Request);
									if (newSess != null)
									{
										MqEventLog.LogInformation($"Redirecting to a new session view:{newSess.VDName}");
										redirectTo = viewSessDisp.URL(newSess, qsToUse);
									}
									else
									{
										MqEventLog.LogWarning("Failed to create a new view for getting the URL");
									}

									MqEventLog.LogInformation($"redirURL={redirectTo}");
								}
							}
							else
							{
								MqEventLog.LogWarning($"No Sessions for token {wvURL.Token}");
							}
						}
						else
						{
							MqEventLog.LogWarning("No token was found");
						}
					}
                    else
                    {
						MqEventLog.LogWarning("Unable to open a VN session");
                    }
				}
				else
				{
                    MqEventLog.LogWarning($"No view received:{Request.RawUrl}");
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			finally
			{
				sess.CloseSession();
			}

			// Reached when no view, token, session or new view was found, or an exception was
			// caught. For example, qsToUse 'V=5' gives '/connect/logon.asp?UD=1&V=5'.
			if ( redirectTo == "")
			{
				redirectTo = baseRedirURL;
				if ( qsToUse != "")
				{
					redirectTo += "&" + qsToUse;
				}
			}

			MqEventLog.LogInformation($"URLDispatcher.GetRedirectURL redirecting to:{redirectTo}");

			return redirectTo;
		}

		[HttpGet]
		public string GetNextVD(string username)
		{
			// Returned unchanged when the session cannot be opened or an exception is thrown.
			string retValue = "connect";
			MqCensusSessionCore sess = new MqCenCore.MqCensusSessionCore ();
			try
			{
				MqEventLog.LogInformation($"URLDispatcher.GetVD, User:{username}");

				VNLogonInfoFile logonInfo = new VNLogonInfoFile (VNLogonInfoFile.GetServiceLogonInfoFile ());
				if ( sess.OpenTrustedSession (logonInfo.User,logonInfo.CenSessionFile,TRUSTED_SESSION_TOKEN ))
				{
					VirtualDir virtDir = new VirtualDir(sess);
					if (virtDir != null)
					{
						// A new ViewSession carrying only the given user name and the security
						// token read from the request is passed to GetNextAvailable.
						ViewSession currSess = new ViewSession();
						currSess.Logon.LogonName = username;
						currSess.Logon.Token = SecurityToken.Get(Request);
						retValue = virtDir.GetNextAvailable(currSess, null);
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			finally
			{
				sess.CloseSession();
			}
			return retValue;
		}
	}
}
