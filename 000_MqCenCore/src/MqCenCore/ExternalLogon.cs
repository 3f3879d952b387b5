using System;
using System.Web;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A user signed in by an outside sign-in service (Azure AD).
    /// </summary>
    public class ExternalLogonInfo
    {
        public string UserName { get; set; }
    }

    /// <summary>
    /// Signs an externally signed-in user into the product: a logon with a new token ([tblLogons]) and a view
    /// session in the next virtual directory with room, which the logon page and the URL dispatcher then use.
    /// </summary>
    public class ExternalLogon
    {
        public const string LOGON_PAGE = "connect/logon.asp";
        public const int TOKEN_HOURS = 8;

        private readonly HttpRequestBase _request;

        public ExternalLogon(HttpRequestBase request)
        {
            _request = request;
        }

        /// <summary>
        /// The product's logon page under the site's path.
        /// </summary>
        public static string GetDefaultLogonURL(HttpRequestBase request)
        {
            return URI.Combine("/", request.ApplicationPath, LOGON_PAGE);
        }

        /// <summary>
        /// Signs in the user account whose name (or e-mail) is the external user name; redirect is the query
        /// string to add to the logon URL (user name, token and virtual directory). False for an unknown user.
        /// </summary>
        public bool SignIn(ExternalLogonInfo info, out string redirect)
        {
            redirect = "";
            MqCensusSessionCore session = MqCensusSessionCore.OpenServiceSession();
            if (session == null || string.IsNullOrEmpty(info?.UserName))
                return false;
            object name = session.Projects.GetUsersProject().DataStore(VNDataStore.DataStoreType.main)
                .ExecuteScalar("SELECT [Name] FROM [tblDts] WHERE [Name] = @p0 COLLATE NOCASE OR [Email] = @p0 COLLATE NOCASE ORDER BY [nID] LIMIT 1", info.UserName);
            if (name == null)
            {
                MqEventLog.LogWarning("ExternalLogon: no user account named " + info.UserName + " (" + _request.UserHostAddress + ").");
                return false;
            }
            ViewSession viewSession = new ViewSession();
            viewSession.Logon.LogonName = name.IfNull();
            viewSession.Logon.Token = Guid.NewGuid().ToString("N");
            viewSession.VDName = new VirtualDir(session).GetNextAvailable(viewSession, null);
            viewSession.Logon.ID = session.Census.Insert("INSERT INTO [tblLogons] ([LogonName], [Token], [dExpiration]) VALUES (@p0, @p1, @p2)", viewSession.Logon.LogonName, viewSession.Logon.Token, DateTime.Now.AddHours(TOKEN_HOURS));
            session.Census.Execute("INSERT INTO [tblViewSessions] ([LogonID], [ViewID], [VDName]) VALUES (@p0, 0, @p1)", viewSession.Logon.ID, viewSession.VDName);
            redirect = "?UserName=" + HttpUtility.UrlEncode(viewSession.Logon.LogonName) + "&" + SecurityToken.TOKEN_PARAMETER + "=" + viewSession.Logon.Token + "&VD=" + HttpUtility.UrlEncode(viewSession.VDName);
            MqEventLog.LogInformation("ExternalLogon: " + info.UserName + " is signed in as " + viewSession.Logon.LogonName + " in " + viewSession.VDName);
            session.CloseSession();
            return true;
        }
    }
}
