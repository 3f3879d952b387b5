/*
 * Wraps one row of the projects table. The constructor copies the row's ID, name, datastore name
 * and feature list, and keeps the session for later lookups. The stored datastore name picks the
 * project's main datastore; every other datastore type comes from the session. Records, Fields and
 * MqProject make a new object on each get, and Open and Close do nothing.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using MqCenX20;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A project of the install. Its records are the rows of [tblDts] in its main datastore.
    /// </summary>
    public partial class VNProject
    {
        /// <summary>
        /// Project IDs. Settings, Configurations, MSAzure, Oauth2 and ImportManager name the one
        /// configuration project.
        /// </summary>
        public enum ProjTemplate
        {
            /// <summary>
            /// These five names share the value 1, so they compare equal, a switch can hold only
            /// one of them, and ToString of 1 may give any of them.
            /// </summary>
            Settings = 1,
            Configurations = 1,
            MSAzure = 1,
            Oauth2 = 1,
            ImportManager = 1,
            AssetManager = 2,
            SoftwareManager = 3,
            ActionsProject = 4,
            UserManager = 8,
            UsersStudents = 8,
            Resources = 15
        }

        public enum ProjectFeature
        {
            EmailPosting = 1
        }

        private readonly string _dataStore;
        private readonly string _features;

        public MqCensusSessionCore Session { get; private set; }
        public int ID { get; private set; }
        public string Name { get; private set; }

        public VNProject(MqCensusSessionCore session, DataRow row)
        {
            Session = session;
            ID = row.GetL("nID");
            Name = VNDataRow.Get(row, "Name");
            _dataStore = VNDataRow.Get(row, "DataStore");
            _features = VNDataRow.Get(row, "Features");
        }

        /// <summary>
        /// The project's main datastore, or the session's shared datastore of another type.
        /// </summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            // Only the main type uses this project's stored name; any other type gives the same
            // shared store for every project.
            return type == VNDataStore.DataStoreType.main ? Session.DataStoreByName(_dataStore) : Session.DataStore(type);
        }

        public DtsRecordCollection Records
        {
            get { return new DtsRecordCollection(this); }
        }

        public FieldCollection Fields
        {
            get { return new FieldCollection(this); }
        }

        public bool SupportsFeature(ProjectFeature feature)
        {
            // Matches the enum name case-sensitively against the comma-separated list with spaces
            // trimmed, so "Foo, EmailPosting" supports EmailPosting.
            return _features.Split(',').Any(f => f.Trim() == feature.ToString());
        }

        public string DataFilesTempLocation
        {
            // Each project gets its own subfolder named by its ID, e.g. project 8 uses
            // TempFolder\8.
            get { return Path.Combine(VIZORInstallationPaths.TempFolder(), ID.ToString()); }
        }

        public CMqProject MqProject
        {
            // DataStoreFile is the file of the main datastore.
            get { return new CMqProject { ID = ID, Name = Name, DataStoreFile = DataStore(VNDataStore.DataStoreType.main).FileName }; }
        }

        public void Open()
        {
        }

        public void Close()
        {
        }
    }
}
