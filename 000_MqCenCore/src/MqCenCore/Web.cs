using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Web;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        /// <summary>
        /// The install's own session, opened as its service logon file says; null when it can't be opened.
        /// </summary>
        public static MqCensusSessionCore OpenServiceSession()
        {
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore();
            return session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "") ? session : null;
        }
    }

    /// <summary>
    /// The logon token a request carries: its "token" query, form or cookie value.
    /// </summary>
    public partial class SecurityToken
    {
        public const string TOKEN_PARAMETER = "token";

        public static string Get(HttpRequestBase request)
        {
            return request[TOKEN_PARAMETER].IfNull();
        }
    }

    /// <summary>
    /// The session of a request's signed-in user: the user of the logon whose token the request carries
    /// (and that has not expired). The session serves the rest of the request.
    /// </summary>
    public static class WebSessionProxy
    {
        private const string SESSION_ITEM = "VecSessionCore";

        public static MqCensusSessionCore Get(HttpRequestBase request)
        {
            IDictionary items = request.RequestContext.HttpContext.Items;
            if (items[SESSION_ITEM] is MqCensusSessionCore current)
                return current;
            string token = SecurityToken.Get(request);
            MqCensusSessionCore install = token == "" ? null : MqCensusSessionCore.OpenServiceSession();
            Logon logon = install == null ? null : Logon.Find(install, token);
            if (logon == null)
                return null;
            MqCensusSessionCore session = new MqCensusSessionCore();
            if (!session.OpenTrustedSession(logon.LogonName, install.CenSessionFile, ""))
                return null;
            items[SESSION_ITEM] = session;
            return session;
        }

        /// <summary>
        /// The request is done with its session.
        /// </summary>
        public static void OnEndRequest(HttpRequestBase request)
        {
            IDictionary items = request.RequestContext.HttpContext.Items;
            (items[SESSION_ITEM] as MqCensusSessionCore)?.CloseSession();
            items.Remove(SESSION_ITEM);
        }

        /// <summary>
        /// Closes the request's session after a failure.
        /// </summary>
        public static void Close(HttpRequestBase request)
        {
            MqEventLog.LogInformation("WebSessionProxy: the session of " + request.RawUrl + " is closed after an error.");
            OnEndRequest(request);
        }
    }

    public static class Localization
    {
        public const string DEFAULT_CULTURE = "en-US";

        /// <summary>
        /// The culture named at the start of a UI context value ("de-DE", "de-DE;..."); en-US when it names none.
        /// </summary>
        public static string ExtractCulture(string context)
        {
            string name = context.IfNull().Split(';', ',', '|')[0].Trim();
            try
            {
                return name == "" ? DEFAULT_CULTURE : CultureInfo.GetCultureInfo(name).Name;
            }
            catch (CultureNotFoundException ex)
            {
                MqEventLog.LogError(ex);
                return DEFAULT_CULTURE;
            }
        }
    }

    /// <summary>
    /// A link to a web view: the request's "view" (the view's name) and its logon token.
    /// </summary>
    public class WebViewURL
    {
        public string ViewName { get; private set; }
        public string Token { get; private set; }

        public WebViewURL(HttpRequestBase request)
        {
            ViewName = request.QueryString["view"].IfNull();
            Token = SecurityToken.Get(request);
        }

        /// <summary>
        /// The web view of this name ([tblWebViews] in the census database), or null.
        /// </summary>
        public WebView GetView(MqCensusSessionCore session)
        {
            if (session == null || ViewName == "")
                return null;
            DataTable views = session.Census.ExecuteQuery("SELECT * FROM [tblWebViews] WHERE [Name] = @p0", ViewName).Tables[0];
            return views.Rows.Count == 0 ? null : new WebView(session, views.Rows[0]);
        }

        /// <summary>
        /// The query string of a link to the view: the given one with the view's ID and project.
        /// </summary>
        public string BuildQSLinkToView(string queryString, WebView view)
        {
            return view == null ? queryString : queryString + "&ViewID=" + view.ID + "&ProjID=" + view.Project.ID;
        }
    }

    /// <summary>
    /// A web view: a named view on the records of a project.
    /// </summary>
    public class WebView
    {
        private readonly MqCensusSessionCore _session;

        public int ID { get; private set; }
        public VNProject Project { get; private set; }

        public WebView(MqCensusSessionCore session, DataRow row)
        {
            _session = session;
            ID = row.GetL("nID");
            Project = session.Projects.Get(row.GetL("ProjectID"));
        }

        /// <summary>
        /// The view's report with this ID ([tblReports]), or null.
        /// </summary>
        public Report GetReport(int id)
        {
            return _session.Census.ExecuteScalar("SELECT [nID] FROM [tblReports] WHERE [nID] = @p0 AND [ViewID] = @p1", id, ID) == null ? null : new Report { ID = id };
        }
    }

    public class Report
    {
        public int ID { get; set; }
    }
}
