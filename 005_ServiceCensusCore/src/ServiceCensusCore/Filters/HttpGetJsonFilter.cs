using System.Web.Mvc;

namespace ServiceCensusCore.Filters
{
	/// <summary>
	/// An action declared [HttpGet] that answers with Json(...) is meant to answer GET requests (MSAuth/SyncAll),
	/// so its JSON is allowed for GET; JSON of other actions stays POST-only as MVC makes it.
	/// </summary>
	public class HttpGetJsonFilter : IActionFilter
	{
		public void OnActionExecuting(ActionExecutingContext filterContext)
		{
		}

		public void OnActionExecuted(ActionExecutedContext filterContext)
		{
			if (filterContext.Result is JsonResult json && filterContext.ActionDescriptor.IsDefined(typeof(HttpGetAttribute), true))
				json.JsonRequestBehavior = JsonRequestBehavior.AllowGet;
		}
	}
}
