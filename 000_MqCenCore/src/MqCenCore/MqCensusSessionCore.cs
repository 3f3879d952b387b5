/*
 * A session only records the user and the full path of the census database file. Each access to
 * Census, DataStore, Projects or Settings builds a new object on that path, so nothing is cached
 * between calls. Open must succeed first, because until then CenSessionFile is null and DataFolder
 * and the datastores have no usable path. ProjectCollection queries tblProjects through Census on
 * every lookup or enumeration, so it always reflects the current rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MqCenX20;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A session on an install's census database; the other datastores are SQLite files beside it.
    /// </summary>
    public partial class MqCensusSessionCore
    {
        /// <summary>
        /// Set by the constructor that takes an app, else created lazily by CenSessionApp.
        /// </summary>
        private IMqCenApp _app;

        public string User { get; private set; }
        public string CenSessionFile { get; private set; }
        public bool IsOpen { get; private set; }

        public MqCensusSessionCore()
        {
        }

        /// <summary>
        /// The session that the legacy app stands for.
        /// </summary>
        public MqCensusSessionCore(IMqCenApp app)
        {
            _app = app;
            // The result is ignored; if the app's session file is missing, IsOpen stays false and
            // only a warning is logged.
            Open(app.UserName, app.SessionFile);
        }

        /// <summary>
        /// Opens the census database named by sessionFile for the user. There is no secret to compare
        /// the key with, so it is not checked.
        /// </summary>
        public bool OpenTrustedSession(string user, string sessionFile, string key)
        {
            try
            {
                // Open already returns false for a missing file; the catch turns any other
                // exception, such as an invalid path in GetFullPath, into a logged error and
                // false.
                return Open(user, sessionFile);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        private bool Open(string user, string sessionFile)
        {
            // Checked before any property changes, so a failed open leaves an earlier user and
            // file in place.
            if (string.IsNullOrEmpty(sessionFile) || !File.Exists(sessionFile))
            {
                MqEventLog.LogWarning("The census session file is not found: " + sessionFile);
                return false;
            }
            User = user;
            // Stored absolute so that DataFolder and the datastore paths do not depend on the
            // current directory later.
            CenSessionFile = Path.GetFullPath(sessionFile);
            IsOpen = true;
            return true;
        }

        public void CloseSession()
        {
            // Only the flag changes; User and CenSessionFile stay, and the datastore properties
            // still open the same file.
            IsOpen = false;
        }

        public string DataFolder
        {
            get { return Path.GetDirectoryName(CenSessionFile); }
        }

        public VNDataStore Census
        {
            get { return new VNDataStore(CenSessionFile); }
        }

        /// <summary>
        /// The shared datastore of this type: &lt;type&gt;.db beside the census database.
        /// </summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            // The enum member's name becomes the file name, e.g. DataStoreType.main gives main.db
            // in DataFolder.
            return DataStoreByName(type.ToString());
        }

        public VNDataStore DataStoreByName(string name)
        {
            return new VNDataStore(Path.Combine(DataFolder, name + ".db"));
        }

        public ProjectCollection Projects
        {
            get { return new ProjectCollection(this); }
        }

        public ConfigurationItemManager Settings
        {
            get { return new ConfigurationItemManager(this); }
        }

        public IMqCenApp CenSessionApp
        {
            // Built once from the user and file current at first use, then kept; a later Open does
            // not rebuild it.
            get { return _app ?? (_app = new CMqCenApp { ServerLocation = VIZORInstallationPaths.Root(), SessionFile = CenSessionFile, UserName = User }); }
        }

        public VNProject OpenProject(int id)
        {
            return Projects.Get(id);
        }

        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            return Projects.Get(template);
        }

        public VNProject OpenProject(string name, bool flag)
        {
            // The flag is unused; the first project in nID order whose name matches ignoring case
            // is returned, or null.
            return Projects.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The projects of a session: the rows of [tblProjects] in the census database.
    /// </summary>
    public class ProjectCollection : IEnumerable<VNProject>
    {
        private readonly MqCensusSessionCore _session;

        public ProjectCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        private IEnumerable<VNProject> Load(string where, params object[] args)
        {
            // The where text must be empty or start with a space, and its @p0 placeholders take
            // args in order; ORDER BY puts the lowest nID first.
            foreach (DataRow row in _session.Census.ExecuteQuery("SELECT * FROM [tblProjects]" + where + " ORDER BY [nID]", args).Tables[0].Rows)
                yield return new VNProject(_session, row);
        }

        public VNProject Get(int id)
        {
            return Load(" WHERE [nID] = @p0", id).FirstOrDefault();
        }

        public VNProject Get(VNProject.ProjTemplate template)
        {
            return Get((int)template);
        }

        public bool Exists(int id)
        {
            return Get(id) != null;
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.UserManager);
        }

        public IEnumerator<VNProject> GetEnumerator()
        {
            // All rows are read into a list first, so the query has finished before the caller
            // iterates.
            return Load("").ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
