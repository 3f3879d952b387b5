/*
 * Tests the OneRoster and PowerSchool user imports end to end, plus the converter and importer
 * rules they depend on. The Roster fixture opens a TestInstall and starts the process from
 * TestInstall.StandInServer, which reads JSON files the tests write under the install's "api"
 * folder. Tests then add an import rule, start a connector on a worker thread and block until the
 * connector's end line appears in MqEventLog. After that they assert on users, groups, locations,
 * organizations and the rule's run fields. The remaining facts build rules directly, and reach
 * private importer methods by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter;
using RecordImporter.Entities.PowerSchool;
using RecordImporter.Enums;
using VNDBUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The OneRoster and PowerSchool jobs (004) against the stand-in server, then the rules they rest on.
    /// </summary>
    public class RecordImporterTests
    {
        /// <summary>
        /// Space-separated FieldID=path pairs parsed by AddRule; a path such as orgs.Item.sourceId
        /// uses Item to step into a list, as the converter test shows with Tags.Item.
        /// </summary>
        const string OR_MAP = "2001=username 2002=givenName 2003=familyName 2004=email 2008=sourceId 2005=orgs.Item.sourceId 2010=metadata.homeroom";
        /// <summary>
        /// Fields 2001 and 2004 each appear with several paths, one per record shape, so staff and
        /// students both fill the user name and e-mail; 2100 targets the Bus_Route field the Roster
        /// constructor adds.
        /// </summary>
        const string PS_MAP = "2001=student_username 2001=teacher_username 2001=admin_username 2003=name.last_name 2004=contact_info.email 2004=emails.work_email 2009=id "
            + "2005=school_enrollment.school_id 2010=schedule_setup.home_room 2007=school_affiliations.school_affiliation.Item.type 2100=EXT.u_student.bus_route";
        /// <summary>
        /// Format with the connector method name, e.g. "PowerSchoolConnector.ImportUsers - End", to
        /// get the log line Run waits for.
        /// </summary>
        const string PS_END = "PowerSchoolConnector.{0} - End";

        /// <summary>
        /// An install with the stand-in server serving the data the test writes, on a free port.
        /// </summary>
        sealed class Roster : IDisposable
        {
            /// <summary>
            /// Created before Session because the constructor opens the session from it; disposed
            /// last in Dispose.
            /// </summary>
            public readonly TestInstall Install = new TestInstall();
            public readonly MqCensusSessionCore Session;
            public readonly string Url;
            /// <summary>
            /// Folder under the install root that the server reads; Write places every JSON file
            /// here.
            /// </summary>
            private readonly string _data;
            private readonly Process _server;

            public Roster()
            {
                Session = Install.Open();
                _data = Path.Combine(Install.Root, "api");
                // The client IDs match the ones AddRule sets ("or" and "ps"), so a rule's secret
                // alone decides whether a token is granted; the wrong-secret test relies on "or-s"
                // and "ps-s" being the only accepted values.
                Write("credentials.json", new { oneroster = new { clients = new[] { new { client_id = "or", client_secret = "or-s" } } }, powerschool = new { clients = new[] { new { client_id = "ps", client_secret = "ps-s" } } } });
                // The port comes back through the out parameter, so parallel fixtures get separate
                // servers.
                _server = TestInstall.StandInServer(_data, out int port);
                Url = "http://127.0.0.1:" + port + "/";
                // The school's own user field that the PowerSchool extension u_student.bus_route fills.
                VNDataStore users = Session.Projects.GetUsersProject().DataStore(VNDataStore.DataStoreType.main);
                // The column must exist before the tblFields row, so the import has a real column
                // to write field 2100 into.
                users.Execute("ALTER TABLE [tblDts] ADD COLUMN [Bus_Route] TEXT");
                users.Execute("INSERT INTO [tblFields] ([nID], [Name], [Caption]) VALUES (2100, 'Bus_Route', 'Bus route')");
            }

            /// <summary>
            /// Creates any subfolder in the name, e.g. "powerschool/students.json", and overwrites
            /// an existing file, so a test can replace data between runs.
            /// </summary>
            public void Write(string file, object value)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_data, file)));
                File.WriteAllText(Path.Combine(_data, file), JsonConvert.SerializeObject(value));
            }

            /// <summary>
            /// Uses this fixture's Url with no item limit (maximumItems 0).
            /// </summary>
            public ImportRule AddRule(ImportRule.SourceSystemType source, string secret, string mappings)
            {
                return RecordImporterTests.AddRule(Session, source, mappings, Url, secret);
            }

            /// <summary>
            /// Starts a run on another thread and waits (60 s at most) for its end line in the log, as the examples do; gives what it logged.
            /// </summary>
            public string Run(Action<MqCensusSessionCore> start, string end)
            {
                // Records the log's length before starting, so only text added by this run is
                // searched and returned; with no log file the offset is 0.
                long from = File.Exists(MqEventLog.LogFile) ? new FileInfo(MqEventLog.LogFile).Length : 0;
                // Not awaited: the connector may keep running on its thread, and completion is
                // detected only through the log.
                System.Threading.Tasks.Task.Run(() => start(Session));
                // Polls every 100 ms, for at most 60 seconds measured by the Stopwatch.
                for (Stopwatch w = Stopwatch.StartNew(); w.Elapsed.TotalSeconds < 60; Thread.Sleep(100))
                {
                    // FileShare.ReadWrite lets the file be read while the logger still has it open
                    // for writing.
                    using (FileStream fs = new FileStream(MqEventLog.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fs.Seek(from, SeekOrigin.Begin);
                        string added = new StreamReader(fs).ReadToEnd();
                        if (added.Contains(end))
                            return added;
                    }
                }
                // The message is the awaited end text, which names the run that did not finish.
                throw new TimeoutException(end);
            }

            public Dictionary<string, DataRow> Users()
            {
                // Keys users by Name; two records with the same Name would make ToDictionary
                // throw, so the tests also catch duplicate imports through this call.
                return Session.Projects.GetUsersProject().Records.Get("").Rows.Cast<DataRow>().ToDictionary(r => VNDataRow.Get(r, "Name"));
            }

            public string Groups(DataRow user)
            {
                // Returns the user's group names comma-joined, or "" when the user has no group
                // rows.
                return string.Join(",", Session.Projects.GetUsersProject().DataStore(VNDataStore.DataStoreType.main)
                    .ExecuteQuery("SELECT [GroupName] FROM [tblUserGroups] WHERE [UserID] = @p0", user["nID"]).Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
            }

            public string Location(DataRow user)
            {
                // Yields null when Location resolves to nothing; the asserts expect three levels,
                // such as "USA > Springfield > Lincoln High".
                return Session.Locations.Get(user.GetL("Location"))?.ResolveFullName(3);
            }

            public int Count(string table)
            {
                return Convert.ToInt32(Session.Census.ExecuteScalar("SELECT COUNT(*) FROM [" + table + "]"));
            }

            /// <summary>
            /// Data designed to exercise each filter: nmorris has status "I", mvance has no e-mail,
            /// rwells has a homeroom matching no teacher, and dstone is affiliated with school 0.
            /// </summary>
            public void PowerSchoolData()
            {
                Write("powerschool/district.json", new { id = 1, name = "Springfield Unified", uuid = "u-1" });
                Write("powerschool/schools.json", new[] { School(1, "Lincoln High", "Springfield"), School(2, "Adams Middle", "Springfield") });
                Write("powerschool/staff.json", new[] { Staff(11, "dstone", "Stone", 0, 2), Staff(12, "mkeller", "Keller", 1, 1) });
                Write("powerschool/students.json", new[] { Student(101, "bcarter", "A", 1, "bcarter@x.org", "Keller"), Student(102, "nmorris", "I", 2, "nmorris@x.org", ""),
                    Student(103, "mvance", "A", 1, null, "Keller"), Student(104, "rwells", "A", 2, "rwells@x.org", "Nobody") });
            }

            /// <summary>
            /// Only the city is given, and the expected location chains are "USA &gt; city &gt;
            /// school name".
            /// </summary>
            static object School(int id, string name, string city) => new { id, name, addresses = new { physical = new { city } } };

            static object Staff(int id, string user, string last, int school, int type) =>
                new { id, teacher_username = user, name = new { last_name = last }, emails = new { work_email = user + "@x.org" }, school_affiliations = new { school_affiliation = new[] { new { school_id = school, type } } } };

            /// <summary>
            /// The last name equals the user name, and the u_student extension's bus_route is the
            /// id as text, e.g. 101 gives "101".
            /// </summary>
            static object Student(int id, string user, string status, int school, string email, string homeroom) =>
                new { id, student_username = user, name = new { last_name = user }, school_enrollment = new { enroll_status = status, school_id = school }, contact_info = new { email },
                    schedule_setup = new { home_room = homeroom }, _extensions = new { u_student = new { bus_route = id.ToString() } } };

            /// <summary>
            /// Waits for the server to exit before disposing the install, so the process is gone
            /// before the install is torn down.
            /// </summary>
            public void Dispose()
            {
                _server.Kill();
                _server.WaitForExit();
                Install.Dispose();
            }
        }

        /// <summary>
        /// Builds one ImportManager record. The entity type is USERS for OneRoster and Individual
        /// otherwise, and the client ID is the matching credentials.json entry. Run_Now is set so a
        /// connector picks the rule up at once, and the interval is 1440 minutes (one day). Each
        /// mapping pair is split on '=' and int.Parse reads the ID, so a non-numeric ID throws. For
        /// example, "2001=id" becomes a JSON array holding FieldID 2001 with ExternalFieldName
        /// "id".
        /// </summary>
        static ImportRule AddRule(MqCensusSessionCore s, ImportRule.SourceSystemType source, string mappings, string url = "", string secret = "", int maximumItems = 0)
        {
            VNProject p = s.Projects.Get(VNProject.ProjTemplate.ImportManager);
            FieldValueCollection v = new FieldValueCollection(p);
            v.Add(ConfigurationItem.DtsFields.Item_Type, (int)ConfigurationItemManager.ConfigurationItemType.ImportRule, "");
            v.Add(ConfigurationItem.DtsFields.Entity_Type, (int)(source == ImportRule.SourceSystemType.ONEROSTER ? ImportRule.ImportEntityType.USERS : ImportRule.ImportEntityType.Individual), "");
            v.Add(ConfigurationItem.DtsFields.Source_System, (int)source, "");
            v.Add(ConfigurationItem.DtsFields.Enabled, 1, "");
            v.Add(ConfigurationItem.DtsFields.Interval_Minutes, 1440, "");
            v.Add(ConfigurationItem.DtsFields.Run_Now, 1, "");
            v.Add(ConfigurationItem.DtsFields.Service_URL, url, "");
            v.Add(ConfigurationItem.DtsFields.ClientID, source == ImportRule.SourceSystemType.ONEROSTER ? "or" : "ps", "");
            v.Add(ConfigurationItem.DtsFields.SecretKey, secret, "");
            v.Add(ConfigurationItem.DtsFields.Mapped_Fields, JsonConvert.SerializeObject(mappings.Split(' ').Select(m => m.Split('=')).Select(m => new MappedField { FieldID = int.Parse(m[0]), ExternalFieldName = m[1] })), "");
            v.Add(ConfigurationItem.DtsFields.MaximumItems, maximumItems, "");
            return new ImportRule(p, p.Records.Add(v));
        }

        /// <summary>
        /// Writes a single field on the record with this ID through the Settings project, leaving
        /// its other fields as they are.
        /// </summary>
        static void SetConfig(MqCensusSessionCore s, int id, Field field, object value)
        {
            VNProject p = s.Projects.Get(VNProject.ProjTemplate.Settings);
            FieldValueCollection v = new FieldValueCollection(p);
            v.Add(field, value, "");
            p.Records.Update(new[] { id }, v);
        }

        /// <summary>
        /// Runs the OneRoster job twice and checks that the second run adds no locations or users.
        /// </summary>
        [Fact]
        public void OneRosterImport_PlacesStudentsAtTheirSchoolChainAndFindsItAgain()
        {
            using (Roster r = new Roster())
            {
                // Both schools share the city, so the chain needs USA, Springfield and two
                // schools: the four tblLocations rows asserted below.
                r.Write("oneroster/schools.json", new[] { new { sourceId = "sch-1", name = "North Elementary", metadata = new { city = "Springfield" } }, new { sourceId = "sch-2", name = "South Middle", metadata = new { city = "Springfield" } } });
                // cbrown carries a password so the log can be checked for it, and a
                // metadata.homeroom that the asserts expect to stay out of Homeroom_Teacher.
                r.Write("oneroster/users.json", new object[] {
                    new { sourceId = "t-1", role = "teacher", username = "asmith", familyName = "Smith", email = "asmith@x.org", orgs = new[] { new { sourceId = "sch-1" } } },
                    new { sourceId = "s-1", role = "student", username = "cbrown", familyName = "Brown", email = "cbrown@x.org", password = "Pw-cbrown", metadata = new { homeroom = "Smith" }, orgs = new[] { new { sourceId = "sch-1" } } },
                    new { sourceId = "s-2", role = "student", username = "fblack", familyName = "Black", email = "fblack@x.org", orgs = new[] { new { sourceId = "sch-2" } } } });
                ImportRule rule = r.AddRule(ImportRule.SourceSystemType.ONEROSTER, "or-s", OR_MAP);
                // The stand-in ends each list with an empty page; the run must end there (within Run's time limit).
                Assert.DoesNotContain("Pw-cbrown", r.Run(s => new OneRosterConnector().ImportUsers(s), "ImportUsers: End"));

                Dictionary<string, DataRow> users = r.Users();
                Assert.Equal(3, users.Count);
                Assert.Equal("USA > Springfield > North Elementary", r.Location(users["cbrown"]));
                Assert.Equal("USA > Springfield > South Middle", r.Location(users["fblack"]));
                Assert.Equal("", VNDataRow.Get(users["cbrown"], "Homeroom_Teacher"));
                Assert.Equal("Students", r.Groups(users["cbrown"]));
                Assert.Equal(1, users["cbrown"].GetL("Category"));
                Assert.Equal("Teachers", r.Groups(users["asmith"]));
                Assert.Equal(3, users["asmith"].GetL("Category"));
                Assert.Equal("s-1", VNDataRow.Get(users["cbrown"], "ExternalID"));
                // Three users were imported, so the rule's Last_Run_Count is 3 and Last_Run has
                // been set.
                Assert.Equal(3, rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Last_Run_Count));
                Assert.NotEqual(DateTime.MinValue, rule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.Last_Run));
                Assert.Equal(4, r.Count("tblLocations"));

                // Re-arms Run_Now on the rule so the second run imports again; the counts after it
                // must stay 4 and 3.
                SetConfig(r.Session, rule.ID, ConfigurationItem.DtsFields.Run_Now, 1);
                r.Run(s => new OneRosterConnector().ImportUsers(s), "ImportUsers: End");
                Assert.Equal(4, r.Count("tblLocations"));
                Assert.Equal(3, r.Users().Count);
            }
        }

        [Fact]
        public void OneRosterImport_TakesMaximumItemsRowsAPage()
        {
            using (Roster r = new Roster())
            {
                r.Write("oneroster/schools.json", new[] { new { sourceId = "sch-1", name = "North Elementary", metadata = new { city = "Springfield" } } });
                r.Write("oneroster/users.json", new[] { "ann", "bob", "cid" }.Select(n => new { sourceId = n, role = "student", username = n, familyName = n, email = n + "@x.org", orgs = new[] { new { sourceId = "sch-1" } } }));
                // The static overload is used here because it is the only one that passes
                // maximumItems; 2 lets through ann and bob but not cid.
                ImportRule rule = AddRule(r.Session, ImportRule.SourceSystemType.ONEROSTER, OR_MAP, r.Url, "or-s", 2);
                r.Run(s => new OneRosterConnector().ImportUsers(s), "ImportUsers: End");
                Assert.Equal(new[] { "ann", "bob" }, r.Users().Keys.OrderBy(k => k));
                Assert.Equal(2, rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Last_Run_Count));
            }
        }

        [Fact]
        public void PowerSchoolImport_ImportsDistrictStaffAndActiveStudentsWithEMail()
        {
            using (Roster r = new Roster())
            {
                r.PowerSchoolData();
                r.AddRule(ImportRule.SourceSystemType.PowerSchool, "ps-s", PS_MAP);
                // First run with Staff only: students are skipped entirely.
                SetConfig(r.Session, (int)ConfigurationItem.RecordIDs.PowerSchool, ConfigurationItem.DtsFields.TypesToImport_PowerSchool, "Staff");
                r.Run(s => new PowerSchoolConnector().ImportUsers(s), string.Format(PS_END, "ImportUsers"));
                Assert.Equal(new[] { "dstone", "mkeller" }, r.Users().Keys.OrderBy(k => k));

                SetConfig(r.Session, (int)ConfigurationItem.RecordIDs.PowerSchool, ConfigurationItem.DtsFields.TypesToImport_PowerSchool, "Students,Staff");
                // Sets Run_Now on the first Individual PowerSchool rule, which is the one added
                // above, so the second run imports.
                SetConfig(r.Session, ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Individual, ImportRule.SourceSystemType.PowerSchool, r.Session).ID, ConfigurationItem.DtsFields.Run_Now, 1);
                r.Run(s => new PowerSchoolConnector().ImportUsers(s), string.Format(PS_END, "ImportUsers"));
                Dictionary<string, DataRow> users = r.Users();
                // Of the four students, nmorris (status I) and mvance (no e-mail) are left out;
                // both staff stay.
                Assert.Equal(new[] { "bcarter", "dstone", "mkeller", "rwells" }, users.Keys.OrderBy(k => k));
                OrganizationAccount district = new OrganizationCollection(r.Session).FindWithExternalID_Powerschool("u-1");
                Assert.Equal(1, r.Count("tblOrganizations"));
                // Every user, staff and student, is linked to the one organization found by the
                // district uuid "u-1".
                Assert.All(users.Values, u => Assert.Equal(district.ID, u.GetL("Organization")));
                Assert.Equal(3, users["dstone"].GetL("Category"));
                // dstone's affiliation names school 0, which matches no school, so Location stays
                // 0.
                Assert.Equal(0, users["dstone"].GetL("Location"));
                Assert.Equal("Teachers", r.Groups(users["mkeller"]));
                Assert.Equal(2, users["mkeller"].GetL("Category"));
                Assert.Equal("USA > Springfield > Lincoln High", r.Location(users["mkeller"]));
                // Student id 101 is stored with an "s" prefix, as the converter test also shows.
                Assert.Equal("s101", VNDataRow.Get(users["bcarter"], "ExternalID_PowerSchool"));
                Assert.Equal("USA > Springfield > Lincoln High", r.Location(users["bcarter"]));
                // bcarter's homeroom "Keller" is resolved to the teacher whose last name is
                // Keller, giving the user name mkeller; rwells' "Nobody" resolves to "".
                Assert.Equal("mkeller", VNDataRow.Get(users["bcarter"], "Homeroom_Teacher"));
                Assert.Equal("101", VNDataRow.Get(users["bcarter"], "Bus_Route"));
                Assert.Equal("Students", r.Groups(users["bcarter"]));
                Assert.Equal("", VNDataRow.Get(users["rwells"], "Homeroom_Teacher"));
                // USA, Springfield, Lincoln High and Adams Middle (rwells' school) make four
                // locations.
                Assert.Equal(4, r.Count("tblLocations"));
                // The run closes its connections: none to the server is left open (state 01 in /proc/net/tcp).
                Assert.DoesNotContain(File.ReadAllLines("/proc/net/tcp"), l => l.Contains(new Uri(r.Url).Port.ToString("X4") + " 01 "));
            }
        }

        /// <summary>
        /// Runs the student count with no query, then with a query, and checks the per-school
        /// lines.
        /// </summary>
        [Fact]
        public void PowerSchoolCount_LogsEachSchoolAndTheDistrictWithAndWithoutCondition()
        {
            using (Roster r = new Roster())
            {
                r.PowerSchoolData();
                r.AddRule(ImportRule.SourceSystemType.PowerSchool, "ps-s", PS_MAP);
                string all = r.Run(s => new PowerSchoolConnector().GetStudentsCount(s, ""), string.Format(PS_END, "GetStudentsCount"));
                // Without a query, every student is counted, mvance included: Lincoln High has 101
                // and 103 (2), Adams Middle has 102 and 104 (2), so the total is 4.
                Assert.Contains("1) Lincoln High = 2\r\n2) Adams Middle = 2\r\n\r\nDistrict total = 4", all);
                string active = r.Run(s => new PowerSchoolConnector().GetStudentsCount(s, "school_enrollment.enroll_status==A"), string.Format(PS_END, "GetStudentsCount"));
                // With enroll_status==A, Adams Middle loses nmorris (I), giving 2 + 1 = 3.
                Assert.Contains("Using query school_enrollment.enroll_status==A\r\n\r\n1) Lincoln High = 2\r\n2) Adams Middle = 1\r\n\r\nDistrict total = 3", active);
            }
        }

        [Fact]
        public void PowerSchoolExtensionTest_LogsMappedValuesImportsNothingAndClosesTheSession()
        {
            using (Roster r = new Roster())
            {
                r.PowerSchoolData();
                r.AddRule(ImportRule.SourceSystemType.PowerSchool, "ps-s", PS_MAP);
                string log = r.Run(s => new PowerSchoolConnector().TestPowerSchoolExtensions(s), string.Format(PS_END, "TestPowerSchoolExtensions"));
                // Only the first student's values are checked: id appears as "s101" and the
                // extension value as "101".
                Assert.Contains("student 1\r\n", log);
                Assert.Contains("id (ExternalID PowerSchool-2009) = s101", log);
                Assert.Contains("EXT.u_student.bus_route (Bus route-2100) = 101", log);
                // The extension test logs mapped values but writes no users.
                Assert.Empty(r.Users());
                // Also checks that the test run closes the session it was given.
                Assert.False(r.Session.IsOpen);
            }
        }

        [Fact]
        public void WrongSecret_GetsNoTokenAndImportsNothing()
        {
            using (Roster r = new Roster())
            {
                r.PowerSchoolData();
                r.Write("oneroster/schools.json", new[] { new { sourceId = "sch-1", name = "North Elementary", metadata = new { city = "Springfield" } } });
                // Both rules use a secret that credentials.json does not list.
                ImportRule[] rules = { r.AddRule(ImportRule.SourceSystemType.ONEROSTER, "bad", OR_MAP), r.AddRule(ImportRule.SourceSystemType.PowerSchool, "bad", PS_MAP) };
                Assert.Contains("authToken received=False", r.Run(s => new OneRosterConnector().ImportUsers(s), "ImportUsers: End"));
                r.Run(s => new PowerSchoolConnector().ImportUsers(s), string.Format(PS_END, "ImportUsers"));
                // With no token, neither rule's Last_Run moves from DateTime.MinValue.
                Assert.All(rules, rule => Assert.Equal(DateTime.MinValue, rule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.Last_Run)));
                Assert.Empty(r.Users());
                Assert.Equal(0, r.Count("tblLocations") + r.Count("tblOrganizations"));
            }
        }

        /// <summary>
        /// One property of each value kind the converter handles: int, DateTime, a list, string,
        /// long, and a string left null.
        /// </summary>
        class Sample
        {
            public int Number { get; set; }
            public DateTime Date { get; set; }
            public List<string> Tags { get; set; }
            public string Text { get; set; }
            public long Big { get; set; }
            public string Missing { get; set; }
        }

        [Fact]
        public void DataTableConverter_FlattensPathsAndConvertsByValueType()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                // Five staff, each with a nested name and a one-item affiliation list.
                List<PowerSchoolStaffDetail> staff = Enumerable.Range(1, 5).Select(i => new PowerSchoolStaffDetail { id = i.ToString(), name = new PowerSchoolName { last_name = "L" + i },
                    school_affiliations = new PowerSchoolSchoolAffiliations { school_affiliation = new List<PowerSchoolSchoolAffiliation> { new PowerSchoolSchoolAffiliation { type = "1" } } } }).ToList();
                // With ConvertPropertiesInLowerLevels set, nested objects become dotted columns
                // and a list contributes Item, e.g.
                // school_affiliations.school_affiliation.Item.type; the parent column "name" is
                // not kept.
                DataTable t = new ImportToDataTableConverter { ConvertPropertiesInLowerLevels = true }.Convert(staff, AddRule(s, ImportRule.SourceSystemType.PowerSchool, "2001=id"));
                Assert.Equal(5, t.Rows.Count);
                Assert.Equal("L2", t.Rows[1]["name.last_name"]);
                Assert.Equal("1", t.Rows[0]["school_affiliations.school_affiliation.Item.type"]);
                Assert.False(t.Columns.Contains("name"));

                Sample sample = new Sample { Number = 7, Date = new DateTime(2024, 1, 2), Tags = new List<string> { "a", "b" }, Text = "x", Big = 5 };
                ImportRule textRule = AddRule(s, ImportRule.SourceSystemType.PowerSchool, "2001=Text");
                DataRow row = new ImportToDataTableConverter().Convert(new List<Sample> { sample }, textRule).Rows[0];
                // Flat conversion gives one column per property, with every value as text: 7
                // becomes "7", the date uses ToShortDateString, the list gives its first item "a",
                // and null Missing becomes "".
                Assert.Equal(new object[] { "7", sample.Date.ToShortDateString(), "a", "x", "5", "" }, new[] { "Number", "Date", "Tags", "Text", "Big", "Missing" }.Select(c => row[c]));
                // Nested: dates and numbers are values, not types to descend into; a list gives its first item.
                row = new ImportToDataTableConverter { ConvertPropertiesInLowerLevels = true }.Convert(new List<Sample> { sample }, textRule).Rows[0];
                Assert.Equal(new object[] { "7", sample.Date.ToShortDateString(), "a", "5" }, new[] { "Number", "Date", "Tags.Item", "Big" }.Select(c => row[c]));
                // Any array, even an empty one, is classified as a collection.
                Assert.Equal(PropertyValueType.CollectionType, ImportToDataTableConverter.GetValueType(new int[0]));
            }
        }

        [Fact]
        public void PowerSchoolDataConverter_PrefixesIdsByCategoryAndResolvesCategoryLocationAndHomeroom()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                ImportRule rule = AddRule(s, ImportRule.SourceSystemType.PowerSchool, "2009=id 2005=loc 2010=home 2007=type");
                // The location used as the default passed to ConvertAll; keller is a teacher
                // placed there, so a homeroom of "Keller" can be resolved.
                VNLocation school = s.Locations.FindMatchOrCreateInLevel("USA > Springfield > Lincoln High", null, UserAccount.DtsFields.Location);
                VNProject users = s.Projects.GetUsersProject();
                FieldValueCollection keller = new FieldValueCollection(users);
                keller.Add(UserAccount.DtsFields.Name, "mkeller", "");
                keller.Add(UserAccount.DtsFields.Last_Name, "Keller", "");
                keller.Add(UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Teacher, "");
                keller.Add(UserAccount.DtsFields.Location, school.ID, "");
                users.Records.Add(keller);
                // Each call builds a two-row table, a filled row and a blank one, sets the rule's
                // default category, converts in place and returns every cell as text.
                Func<string, string, string[][]> convert = (category, type) =>
                {
                    DataTable t = new DataTable();
                    foreach (string c in new[] { "id", "loc", "home", "type" })
                        t.Columns.Add(c);
                    t.Rows.Add("101", "9", "Keller", type);
                    t.Rows.Add("", "", "Nobody", "");
                    rule.AddDefaultValue(UserAccount.DtsFields.Category, category);
                    new PowerSchoolDataConverter().ConvertAll(t, s, rule, school);
                    return t.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(o => o.IfNull()).ToArray()).ToArray();
                };
                // Category "1", type "1": id 101 becomes "s101", loc becomes the school's ID,
                // "Keller" becomes "mkeller" and type "1" becomes "2".
                string[][] students = convert("1", "1");
                Assert.Equal(new[] { "s101", school.ID.ToString(), "mkeller", "2" }, students[0]);
                // The blank row still gets the default school as its location, while its other
                // cells stay "".
                Assert.Equal(new[] { "", school.ID.ToString(), "", "" }, students[1]);
                // Indices 0 and 3 pick id and type: category "3" with type "2" gives "t101" and
                // "3".
                Assert.Equal(new[] { "t101", "3" }, convert("3", "2")[0].Where((v, i) => i % 3 == 0));
                // With category "4" the id stays unprefixed.
                Assert.Equal("101", convert("4", "")[0][0]);
            }
        }

        [Fact]
        public void GetExtensionsFromMappings_NamesEachExtensionTableOnceAndKeepsTheFirstAnswer()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                // Two mappings share the table u_a; "name" has no EXT prefix, and the bare "EXT"
                // names no table.
                ImportRule rule = AddRule(s, ImportRule.SourceSystemType.PowerSchool, "2100=EXT.u_a.x 2101=EXT.u_a.y 2001=name 2102=EXT.u_b.z 2103=EXT");
                PowerSchoolImporter importer = new PowerSchoolImporter(new UserImportRule(s, rule), s, "");
                // The method is private and found by name, so renaming it breaks this test.
                MethodInfo get = typeof(PowerSchoolImporter).GetMethod("GetExtensionsFromMappings", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.Equal("u_a,u_b", get.Invoke(importer, null));
                rule.MappedFields.Add(new MappedField { FieldID = 2104, ExternalFieldName = "EXT.u_c.w" });
                // The mapping added after the first call does not show up, so the first answer is
                // kept.
                Assert.Equal("u_a,u_b", get.Invoke(importer, null));
            }
        }

        [Fact]
        public void AddDistrict_FindsByUuidThenNameThenTheSettingElseCreates()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore s = install.Open();
                OrganizationCollection orgs = new OrganizationCollection(s);
                // byName matches the district by name only; byUuid matches by PowerSchool external
                // ID under another name.
                int byName = orgs.Create(new UserAccountBase { Name = "Springfield Unified" });
                int byUuid = orgs.Create(new UserAccountBase { Name = "Renamed", ExternalID_PowerSchool = "u-1" });
                PowerSchoolImporter importer = new PowerSchoolImporter(new UserImportRule(s, AddRule(s, ImportRule.SourceSystemType.PowerSchool, "2001=id")), s, "");
                Func<string, string, object> add = (uuid, name) => typeof(PowerSchoolImporter).GetMethod("AddDistrict", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(importer, new object[] { new PowerSchoolDistrictDetail { uuid = uuid, name = name } });
                // Both records could match, and the uuid match wins over the name match.
                Assert.Equal(byUuid, add("u-1", "Springfield Unified"));
                // An unknown uuid falls back to a name match that ignores case.
                Assert.Equal(byName, add("u-2", "springfield unified"));
                SetConfig(s, (int)ConfigurationItem.RecordIDs.PowerSchool, ConfigurationItem.DtsFields.Organization, 77);
                // With neither a uuid nor a name match, the Organization setting (77 here) is
                // returned as it stands.
                Assert.Equal(77, add("u-3", "Other"));
                SetConfig(s, (int)ConfigurationItem.RecordIDs.PowerSchool, ConfigurationItem.DtsFields.Organization, 0);
                // With the setting at 0, a new organization is created and carries the uuid as its
                // PowerSchool external ID.
                int created = (int)add("u-3", "Other");
                Assert.Equal(created, orgs.FindWithExternalID_Powerschool("u-3").ID);
            }
        }
    }
}
