using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A user's logon ([tblLogons] in the census database): the user's name, its token and when the token
    /// expires ([dExpiration]; none: it does not).
    /// </summary>
    public class Logon
    {
        private MqCensusSessionCore _session;

        public int ID { get; set; }
        public string LogonName { get; set; }
        public string Token { get; set; }

        /// <summary>
        /// The logon holding this token that has not expired, or null.
        /// </summary>
        public static Logon Find(MqCensusSessionCore session, string token)
        {
            DataTable logons = session.Census.ExecuteQuery("SELECT [nID] AS [LogonID], [LogonName], [Token] FROM [tblLogons] WHERE [Token] = @p0 AND ([dExpiration] IS NULL OR [dExpiration] > @p1)", token, DateTime.Now).Tables[0];
            return logons.Rows.Count == 0 ? null : Read(session, logons.Rows[0]);
        }

        internal static Logon Read(MqCensusSessionCore session, DataRow row)
        {
            return new Logon { _session = session, ID = row.GetL("LogonID"), LogonName = VNDataRow.Get(row, "LogonName"), Token = VNDataRow.Get(row, "Token") };
        }

        /// <summary>
        /// Removes the logon and its view sessions.
        /// </summary>
        public void Remove()
        {
            _session.Census.Execute("DELETE FROM [tblViewSessions] WHERE [LogonID] = @p0", ID);
            _session.Census.Execute("DELETE FROM [tblLogons] WHERE [nID] = @p0", ID);
        }
    }

    /// <summary>
    /// A user's session on a web view, run in a virtual directory ([tblViewSessions]).
    /// </summary>
    public class ViewSession
    {
        public int ID { get; set; }
        public int ViewID { get; set; }
        public string ProjectName { get; set; }
        public string VDName { get; set; }
        public Logon Logon { get; set; } = new Logon();
    }

    /// <summary>
    /// The view sessions of the install.
    /// </summary>
    public class ViewSessionMgr
    {
        private const string SELECT_SESSIONS = "SELECT s.[nID], s.[LogonID], s.[ViewID], s.[VDName], l.[LogonName], l.[Token], p.[Name] AS [ProjectName] FROM (([tblViewSessions] s JOIN [tblLogons] l ON l.[nID] = s.[LogonID])"
            + " LEFT JOIN [tblWebViews] w ON w.[nID] = s.[ViewID]) LEFT JOIN [tblProjects] p ON p.[nID] = w.[ProjectID]";

        private readonly MqCensusSessionCore _session;

        public ViewSessionMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The view sessions the condition selects; it may name the columns of the session and of its logon.
        /// </summary>
        public List<ViewSession> Load(SQLWhereCondition where)
        {
            List<ViewSession> sessions = new List<ViewSession>();
            foreach (DataRow row in _session.Census.ExecuteQuery(SELECT_SESSIONS + (where.Sql == "" ? "" : " WHERE " + where.Sql) + " ORDER BY s.[nID]", where.Args).Tables[0].Rows)
                sessions.Add(new ViewSession { ID = row.GetL("nID"), ViewID = row.GetL("ViewID"), VDName = VNDataRow.Get(row, "VDName"), ProjectName = VNDataRow.Get(row, "ProjectName"), Logon = Logon.Read(_session, row) });
            return sessions;
        }

        /// <summary>
        /// The view sessions of the logon holding this token, unless it has expired.
        /// </summary>
        public List<ViewSession> Find(string token)
        {
            return Load(new SQLWhereCondition { Sql = "l.[Token] = @p0 AND (l.[dExpiration] IS NULL OR l.[dExpiration] > @p1)", Args = new object[] { token, DateTime.Now } });
        }

        /// <summary>
        /// A new session of the same logon on the view, in the next virtual directory with room; null
        /// without a view or a directory.
        /// </summary>
        public ViewSession Create(ViewSession userSession, WebView view, HttpRequestBase request)
        {
            string vd = view == null ? "" : new VirtualDir(_session).GetNextAvailable(userSession, view);
            if (vd == "")
                return null;
            int id = _session.Census.Insert("INSERT INTO [tblViewSessions] ([LogonID], [ViewID], [VDName]) VALUES (@p0, @p1, @p2)", userSession.Logon.ID, view.ID, vd);
            MqEventLog.LogInformation("ViewSessionMgr: view session " + id + " in " + vd + " for " + request.RawUrl);
            return Load(new SQLWhereCondition { Sql = "s.[nID] = @p0", Args = new object[] { id } })[0];
        }
    }

    /// <summary>
    /// The virtual directories view sessions run in ([tblVirtualDirs]: a name and the most sessions it holds).
    /// </summary>
    public class VirtualDir
    {
        private readonly MqCensusSessionCore _session;

        public VirtualDir(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The first directory with room that holds no session of the user yet (a browser keeps one session
        /// per directory); "" when there is none. Any directory serves any view.
        /// </summary>
        public string GetNextAvailable(ViewSession userSession, WebView view)
        {
            return _session.Census.ExecuteScalar("SELECT v.[Name] FROM [tblVirtualDirs] v WHERE (SELECT COUNT(*) FROM [tblViewSessions] s WHERE s.[VDName] = v.[Name]) < v.[MaxSessions]"
                + " AND NOT EXISTS (SELECT 1 FROM [tblViewSessions] s JOIN [tblLogons] l ON l.[nID] = s.[LogonID] WHERE s.[VDName] = v.[Name] AND l.[LogonName] = @p0 COLLATE NOCASE) ORDER BY v.[nID] LIMIT 1",
                userSession.Logon.LogonName.IfNull()).IfNull();
        }
    }

    /// <summary>
    /// The address of a view session: its view page in its virtual directory, on the host the request came to.
    /// </summary>
    public class ViewSessionDispatcher
    {
        public const string VIEW_PAGE = "view.asp";

        private readonly string _host;

        public ViewSessionDispatcher(MqCensusSessionCore session, HttpRequest request)
        {
            _host = request.Url.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// The address of the session on the view (the session's own view).
        /// </summary>
        public string URL(WebView view, ViewSession viewSession, string queryString)
        {
            return URL(viewSession, queryString);
        }

        public string URL(ViewSession viewSession, string queryString)
        {
            return _host + "/" + viewSession.VDName + "/" + VIEW_PAGE + "?" + queryString;
        }
    }
}
