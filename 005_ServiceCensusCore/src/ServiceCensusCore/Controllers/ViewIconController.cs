/*
 * Serves view and record icons, either as file bytes or as a redirect to an icon URL, with a fixed
 * theme image as the fallback. Two static lists, shared by all requests, cache default icons per
 * view and uploaded icons per project and record. ViewIconCache is given both lists, and lookups
 * lock the list they read. Cache misses open the project through the proxied session, build a
 * DisplayPic and end the request. Client-side output caching keeps image responses for 90 days per
 * project (and record), which GetImageNoCache does not apply.
 */
using Entities;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Services;
using VNDBUtils;

namespace ServiceCensusCore.Controllers
{
	public class ViewIconController : Controller
	{
		#region Vars

		private string defaultIconPath = "/connect/theme/images/images/sliconrec.png";

		/// <summary>
		/// Both lists are static, so their contents are shared across requests for the life of the
		/// application domain; lock the list object before reading it.
		/// </summary>
		private static List<ViewDisplayPic> _defaultViewIcons = new List<ViewDisplayPic>();
		private static List<ViewDisplayPic> _uploadedIcons = new List<ViewDisplayPic>();

		#endregion

		[HttpGet]
		public StandardResponse Preload()
		{
			StandardResponse response = new StandardResponse()
			{
				Result = false,
				Redirect = "",
				Message = "See event log for more information."
			};

			try
			{
				// Result becomes true only if the preload returns without throwing; otherwise the
				// generic event-log message is kept.
				ViewIconCache cache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
				cache.PreloadAllIcons();
				response.Result = true;
				response.Redirect = "";
				response.Message = "Icons have been preloaded";
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}

			return response;
		}

		[HttpGet]
		public StandardResponse Update(int project, int id)
		{
			StandardResponse response = new StandardResponse()
			{
				Result = false,
				Redirect = "",
				Message = "See event log for more information."
			};

			try
			{
				ViewIconCache cache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
				// As with Preload, success is reported only when no exception is thrown.
				cache.Update(project, id);
				response.Result = true;
				response.Redirect = "";
				response.Message = "";
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}

			return response;
		}

		// GET: ViewIcon
		[OutputCache(VaryByParam = "project", Location = System.Web.UI.OutputCacheLocation.Client, Duration = 60*60*24*90)]
		[WebMethod(EnableSession = true)]
		public ActionResult GetStaticImage(int project)
		{
			ActionResult retValue;

			try
			{
				int viewID = GetViewID();
				int typeID = GetTypeID();

				ViewDisplayPic viewDisplayPic;
				lock (_defaultViewIcons)
				{
					// The cached default icon is used only for type 0; any other type, or a view
					// absent from the list, is read from the database.
					if (_defaultViewIcons.Exists(x => x.ViewID == viewID) && typeID == 0)
					{
						viewDisplayPic = _defaultViewIcons.Find(x => x.ViewID == viewID);
					}
					else
					{
						MqEventLog.LogInformation("Getting view icon for " + viewID + " from DB");
						MqCensusSessionCore sess = WebSessionProxy.Get(Request);
						VNProject vnProj = sess.Projects.Get(project);

						vnProj.Open();

						DisplayPic dp = new DisplayPic(vnProj, 0, viewID, typeID, _defaultViewIcons);

						// The alternative path is used when it is not empty; otherwise the default
						// path is used.
						viewDisplayPic = dp.AltPath();
						if (viewDisplayPic.Path == "")
						{
							viewDisplayPic = dp.DefaultPath();
						}

						// The project is closed and the request ended while the lock is still
						// held, so concurrent static-icon lookups wait for this database read.
						vnProj.Close();
						WebSessionProxy.OnEndRequest(Request);
					}
				}

				retValue = GetIconAction(viewDisplayPic);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				// Any failure redirects to the default theme icon and closes the proxied session.
				retValue = Redirect(defaultIconPath);
				WebSessionProxy.Close(Request);
			}

			return retValue;
		}

		[OutputCache(VaryByParam = "id;project", Location = System.Web.UI.OutputCacheLocation.Client, Duration = 60*60*24*90)]
		[WebMethod(EnableSession = true)]
		public ActionResult GetImage(int project, int id)
		{
			ActionResult retValue;

			try
			{
				ViewDisplayPic viewDisplayPic;

				lock (_uploadedIcons)
				{
					// An empty list triggers a full preload on first use. After that only misses
					// go to the database, and this method does not add their results to the list.
					if (_uploadedIcons.Count == 0)
					{
						ViewIconCache cache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
						cache.PreloadAllIcons();
					}

					if (_uploadedIcons.Exists(x => x.ProjectID == project && x.RecordID == id))
					{
						viewDisplayPic = _uploadedIcons.Find(x => x.ProjectID == project && x.RecordID == id);
					}
					else
					{
						viewDisplayPic = GetDisplayPic(project, id);
					}
				}
				retValue = GetIconAction(viewDisplayPic);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				retValue = Redirect(defaultIconPath);
				WebSessionProxy.Close(Request);
			}

			return retValue;
		}

		[WebMethod(EnableSession = true)]
		public ActionResult GetImageNoCache(int project, int id)
		{
			ActionResult retValue;

			try
			{
				ViewDisplayPic viewDisplayPic = GetDisplayPic(project, id);

				retValue = GetIconAction(viewDisplayPic);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				retValue = Redirect(defaultIconPath);
				WebSessionProxy.Close(Request);
			}

			return retValue;
		}

		/// <summary>
		/// Opens the project and builds a DisplayPic for the record from the 'View' and 'Type'
		/// query values and the default icons, then ends the request. There is no try block here,
		/// so errors surface in the callers' catch blocks.
		/// </summary>
		private ViewDisplayPic GetDisplayPic(int project, int id)
		{
			MqCensusSessionCore sess = WebSessionProxy.Get(Request);
			VNProject vnProj = sess.Projects.Get(project);

			vnProj.Open();

			int viewID = GetViewID();
			int typeID = GetTypeID();

			DisplayPic dp = new DisplayPic(vnProj, id, viewID, typeID, _defaultViewIcons);

			ViewDisplayPic viewDisplayPic = dp.Get();

			vnProj.Close();
			WebSessionProxy.OnEndRequest(Request);

			return viewDisplayPic;
		}

		[HttpGet]
		public string GetIconRecs(int project)
		{
			string iconIDs = "";
			try
			{
				lock (_uploadedIcons)
				{
					if ( _uploadedIcons.Count == 0)
					{
						ViewIconCache cache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
						cache.PreloadAllIcons();
					}

					if (_uploadedIcons.Count > 0)
					{
						// Record IDs are deduplicated in first-seen order, so records 4, 9, 4 give
						// '4;9'; a project with no icons gives ''.
						List<ViewDisplayPic> iconRecs = _uploadedIcons.FindAll(x => x.ProjectID == project);

						if (iconRecs != null)
						{
							List<int> idsFound = new List<int>();
							foreach ( ViewDisplayPic icon in iconRecs)
							{
								if ( !(idsFound.Exists(x => x == icon.RecordID)))
								{
									idsFound.Add(icon.RecordID);
								}
							}

							iconIDs = String.Join(";", idsFound);
						}
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return iconIDs;
		}

		private int GetViewID()
		{
			return MqCenUtils.IfNullL(Request.QueryString.Get("View"));
		}

		private int GetTypeID()
		{
			return MqCenUtils.IfNullL(Request.QueryString.Get("Type"));
		}

		private ActionResult GetIconAction(ViewDisplayPic viewDisplayPic)
		{
			ActionResult retValue = null;

			try
			{
				if (viewDisplayPic != null)
				{
					if (viewDisplayPic.PathType == DisplayPic.PathType.Image)
					{
						byte[] imgData = System.IO.File.ReadAllBytes(viewDisplayPic.Path);
						retValue = File(imgData, "image/*");
					}
					else
					{
						if ( viewDisplayPic.Path != "")
						{
							retValue = Redirect(viewDisplayPic.Path);
						}
						else
						{
							retValue = Redirect(defaultIconPath);
						}
					}
				}
				else
				{
					retValue = Redirect(defaultIconPath);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return retValue;
		}
	}
}
