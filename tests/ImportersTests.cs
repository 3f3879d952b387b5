using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using VNDBUtils;
using Xunit;
using F = MqCenCore.ConfigurationItem.DtsFields;

namespace Tests
{
    /// <summary>
    /// The Excel, JAMF and Azure importers and the connector import tool, on installs made by the setup.
    /// </summary>
    public class ImportersTests
    {
        /// <summary>
        /// A workbook of one sheet with these rows (inline strings), as a spreadsheet program saves it.
        /// </summary>
        private static void Workbook(string file, params string[] rows)
        {
            // R is the namespace of relationship types and of r:id attributes, and P is the
            // namespace of the .rels parts themselves; OOXML keeps the two apart.
            const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", P = "http://schemas.openxmlformats.org/package/2006/relationships";
            // File.Delete does nothing when the file is absent, so the first call needs no
            // existence check.
            File.Delete(file);
            using (ZipArchive zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
            {
                // In Create mode a ZipArchive allows only one open entry at a time. Disposing the
                // writer here closes each entry before the next one is made.
                void Put(string name, string xml)
                {
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open()))
                        w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml);
                }
                // The Overrides give the workbook and the sheet their spreadsheet content types.
                // The Defaults cover the .rels parts and any other .xml part.
                Put("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                Put("_rels/.rels", "<Relationships xmlns=\"" + P + "\"><Relationship Id=\"r1\" Type=\"" + R + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Put("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + R + "\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
                Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + P + "\"><Relationship Id=\"r1\" Type=\"" + R + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                // Cells are inline strings, so no shared strings part is needed. They carry no
                // cell reference, so a cell's position in the row is its column. Values are
                // XML-escaped, which keeps "USA > Springfield" well formed. Empty pieces still
                // make cells: "|Nameless|" gives three, with the first and last empty.
                Put("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                    + string.Concat(rows.Select(r => "<row>" + string.Concat(r.Split('|').Select(c => "<c t=\"inlineStr\"><is><t>" + SecurityElement.Escape(c) + "</t></is></c>")) + "</row>")) + "</sheetData></worksheet>");
            }
        }

        /// <summary>
        /// fieldsAndValues alternates a field and its value, e.g. (Enabled, 1, Interval_Minutes,
        /// 0). An odd count throws on the missing value. Only the record whose ID is rule is
        /// updated.
        /// </summary>
        private static void Set(MqCensusSessionCore session, int rule, params object[] fieldsAndValues)
        {
            VNProject config = session.Projects.Get(VNProject.ProjTemplate.ImportManager);
            FieldValueCollection values = new FieldValueCollection(config);
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
                values.Add((Field)fieldsAndValues[i], fieldsAndValues[i + 1], "");
            config.Records.Update(new[] { rule }, values);
        }

        private static DataTable Rows(MqCensusSessionCore session, VNProject.ProjTemplate project, params string[] columns)
        {
            return session.Projects.Get(project).Records.Get("", columns);
        }

        private static string Value(DataTable table, string key, string column)
        {
            // Single throws unless exactly one row has this Name, so every lookup also asserts
            // that the name is not duplicated.
            return table.Rows.Cast<DataRow>().Single(r => r["Name"].IfNull() == key)[column].IfNull();
        }

        [Fact]
        public void ExcelUsers_ResolveLocationsAndOrganizations_SecondRunUpdates()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore session = install.Open();
                // This organization exists before the import. The workbook names it "arts" in
                // lower case, and the check below expects that row to resolve to this ID.
                int arts = new OrganizationCollection(session).Create(new UserAccountBase { Name = "Arts" });
                string book = Path.Combine(install.Root, "DataExport", "Users.xlsx");
                Workbook(book, "User Name|First Name|Last Name|Email|Location|Organization",
                    "jdoe|Jane|Doe|jdoe@example.org|USA > Springfield > Lincoln High|Science", "rroe|Rich|Roe|rroe@example.org|Lincoln High|arts");
                Set(session, 413, F.Enabled, 1, F.Interval_Minutes, 0);
                new ExcelImporter(session).ImportUsers("");
                // These are the same rows with only jdoe's first name changed. The count of 2
                // below shows that the second run updates existing users instead of adding them.
                Workbook(book, "User Name|First Name|Last Name|Email|Location|Organization",
                    "jdoe|Janet|Doe|jdoe@example.org|USA > Springfield > Lincoln High|Science", "rroe|Rich|Roe|rroe@example.org|Lincoln High|arts");
                new ExcelImporter(session).ImportUsers("");

                DataTable users = Rows(session, VNProject.ProjTemplate.UserManager, "Name", "First_Name", "Location", "Organization");
                Assert.Equal(2, users.Rows.Count);
                Assert.Equal("Janet", Value(users, "jdoe", "First_Name"));
                int school = session.Locations.FirstWithAnyKey("USA > Springfield > Lincoln High").ID;
                // There is one row per level of the path, three in all. rroe's bare "Lincoln High"
                // and the second run add none.
                Assert.Equal(3, session.Census.ExecuteScalar("SELECT COUNT(*) FROM [tblLocations]").IfNullL());
                Assert.Equal(school.ToString(), Value(users, "jdoe", "Location"));
                Assert.Equal(school.ToString(), Value(users, "rroe", "Location"));
                // Science is created once; the existing Arts is kept, not created again.
                Assert.Equal(new OrganizationCollection(session).Get("Science").ID.ToString(), Value(users, "jdoe", "Organization"));
                Assert.Equal(arts.ToString(), Value(users, "rroe", "Organization"));
                Assert.Equal(2, session.Census.ExecuteScalar("SELECT COUNT(*) FROM [tblOrganizations]").IfNullL());
            }
        }

        [Fact]
        public void ExcelUsers_ARowWithoutUserNameIsSkippedWithAWarning()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore session = install.Open();
                // The rule maps a Location column that this workbook lacks; the organization is still made.
                Workbook(Path.Combine(install.Root, "DataExport", "Users.xlsx"), "User Name|Last Name|Organization", "jdoe|Doe|Music", "|Nameless|", "rroe|Roe|");
                // The same workbook runs twice. The nameless row is warned about once per run,
                // hence the count of 2 below, and the user count stays at 2.
                for (int run = 1; run <= 2; run++)
                {
                    Set(session, 413, F.Run_Now, 1);
                    new ExcelImporter(session).ImportUsers("");
                }
                Assert.Equal(2, Rows(session, VNProject.ProjTemplate.UserManager, "Name").Rows.Count);
                Assert.Equal(new OrganizationCollection(session).Get("Music")?.ID.ToString(), Value(Rows(session, VNProject.ProjTemplate.UserManager, "Name", "Organization"), "jdoe", "Organization"));
                Assert.Equal(2, File.ReadAllLines(MqEventLog.LogFile).Count(l => l.Contains("\tWarning\tUserImportRule.Import: a row without a user name is skipped")));
            }
        }

        [Fact]
        public void ExcelUsers_OrganizationNotCreatedWhenTheMappingDoesNotAllowIt()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore session = install.Open();
                Workbook(Path.Combine(install.Root, "DataExport", "Users.xlsx"), "User Name|Organization", "jdoe|Music");
                // Only User Name and Organization are mapped. Under this mapping the organization
                // value is left empty and no organization is made, unlike with the default mapping
                // in the first test.
                Set(session, 413, F.Run_Now, 1, F.Mapped_Fields, "[{\"FieldID\":2001,\"ExternalFieldName\":\"User Name\"},{\"FieldID\":2006,\"ExternalFieldName\":\"Organization\"}]");
                new ExcelImporter(session).ImportUsers("");
                Assert.Equal("", Value(Rows(session, VNProject.ProjTemplate.UserManager, "Name", "Organization"), "jdoe", "Organization"));
                Assert.Null(new OrganizationCollection(session).Get("Music"));
            }
        }

        [Fact]
        public void ExcelAssets_CreatedThenUpdateOnlyLeavesNewRowsOut()
        {
            using (TestInstall install = new TestInstall())
            {
                MqCensusSessionCore session = install.Open();
                Workbook(Path.Combine(install.Root, "DataExport", "Assets.xlsx"), "Name|Serial Number|Model|Asset Type", "PC-1|S1|Latitude|Laptop", "PC-2|S2|EliteBook|Laptop");
                Set(session, 414, F.Run_Now, 1);
                // With false, DataExport/Assets.xlsx is read and rows may be created. The second
                // call passes true with another file and only updates.
                new ExcelImporter(session).ImportAssets(false, "");
                string other = Path.Combine(install.Root, "more.xlsx");
                // This file has no Model column, so PC-2 keeps EliteBook. PC-3 exists only here
                // and must not be created, while PC-1 takes the new serial.
                Workbook(other, "Name|Serial Number", "PC-1|S1-NEW", "PC-3|S3");
                Set(session, 414, F.Run_Now, 1);
                new ExcelImporter(session).ImportAssets(true, other);

                DataTable assets = Rows(session, VNProject.ProjTemplate.AssetManager, "Name", "Serial_Number", "Model");
                Assert.Equal(new[] { "PC-1", "PC-2" }, assets.Rows.Cast<DataRow>().Select(r => r["Name"].IfNull()).OrderBy(n => n));
                Assert.Equal("S1-NEW", Value(assets, "PC-1", "Serial_Number"));
                Assert.Equal("EliteBook", Value(assets, "PC-2", "Model"));
            }
        }

        [Fact]
        public void JAMF_EnabledImportsItsUsers_DisabledDoesNothing()
        {
            using (TestInstall install = new TestInstall())
            using (StandInApi api = new StandInApi())
            {
                MqCensusSessionCore session = install.Open();
                Set(session, 415, F.Service_URL, api.URL, F.Username, "jamf-api", F.Password, "jamf-pass");
                // Pass 0 runs before the rule is enabled and expects 0 users. The Enabled set at
                // its end makes pass 1 import 3 users (enabled * 3). The importer is built inside
                // the loop, so each pass reads the setting as it then stands.
                for (int enabled = 0; enabled < 2; enabled++)
                {
                    JAMFImporter importer = new JAMFImporter(session);
                    if (importer.IsEnabled)
                        importer.SyncAll();
                    Assert.Equal(enabled * 3, Rows(session, VNProject.ProjTemplate.UserManager, "Name").Rows.Count);
                    Set(session, 415, F.Enabled, 1);
                }
                Assert.Equal("rroe@example.org", Value(Rows(session, VNProject.ProjTemplate.UserManager, "Name", "Email"), "rroe", "Email"));
            }
        }

        [Fact]
        public void Azure_RefusedTokenIsAnError_ThenUsersAndDevicesAcrossPages()
        {
            using (TestInstall install = new TestInstall())
            using (StandInApi api = new StandInApi())
            {
                MqCensusSessionCore session = install.Open();
                Set(session, 416, F.Service_URL, api.URL, F.AccessToken, "refused");
                // SyncAll returns true when the sync failed. The refused token imports nothing and
                // counts as an error, while the good token below gives false.
                Assert.True(new AzureImporter(session).SyncAll());
                Assert.Equal(0, Rows(session, VNProject.ProjTemplate.UserManager, "Name").Rows.Count);

                // The token SetupAuthentication saves; the sample data serves two per page.
                Set(session, 416, F.AccessToken, null, F.Configuration, "graph-token-1");
                Assert.False(new AzureImporter(session).SyncAll());
                DataTable users = Rows(session, VNProject.ProjTemplate.UserManager, "Name", "Last_Name");
                // Three users at two per page means the second page was followed.
                Assert.Equal(3, users.Rows.Count);
                Assert.Equal("Bowen", Value(users, "meganb@contoso.example", "Last_Name"));
                DataTable assets = Rows(session, VNProject.ProjTemplate.AssetManager, "Name", "Model");
                Assert.Equal("iPhone 15", Value(assets, "IPHONE-ALEX", "Model"));
                Assert.Equal(2, assets.Rows.Count);
            }
        }

        [Fact]
        public void ConnectorImport_EachRuleImportsItsFile_AMissingFileIsLogged()
        {
            using (TestInstall install = new TestInstall())
            {
                // Each pair is a path and its content. Hardware.csv has a quoted comma in Model,
                // and NetworkDevices.csv uses CRLF line endings. Allocations.csv names PC-GONE,
                // which has no asset and must not create one. No SCCM/Software.csv is written, so
                // that rule logs the missing file.
                string[] files =
                {
                    "SCCM/Hardware.csv", "Name,SerialNumber,Manufacturer,Model,OperatingSystem\nPC-1,S1,Dell,\"Latitude, 5440\",Windows\n",
                    "SCCM/NetworkDevices.csv", "Name,IPAddress,MACAddress\r\nSW-1,10.0.0.2,aa:bb\r\n",
                    "SCCM/Phones.csv", "DeviceName,SerialNumber,Model\nPH-1,IMEI1,iPhone\n",
                    "SCCM/Assets.csv", "Name,SerialNumber\nPC-1,S1-NEW\n",
                    "SCCM/Allocations.csv", "ComputerName,UserName\nPC-1,jdoe\nPC-GONE,x\n",
                    "Solarwinds/Assets.csv", "NodeName,IPAddress,Vendor,MachineType\nRTR-1,10.0.0.1,Cisco,ISR\n",
                    "Solarwinds/Allocations.csv", "NodeName,UserName\nRTR-1,netops\n",
                    "VAM/Assets.csv", "Name,SerialNumber,Manufacturer,Model\nPC-2,S2,HP,EliteBook\n",
                    "VAM/Software.csv", "Name,Publisher,Version\nOffice,Microsoft,16\n",
                    "VAM/Users.csv", "UserName,Email,FirstName,LastName\njdoe,jdoe@example.org,Jane,Doe\n",
                    "VAM/Phones.csv", "Name,SerialNumber,Model\nPH-2,IMEI2,Pixel\n",
                    "VAM/Discovery.csv", "Name,IPAddress,OperatingSystem\nPC-2,10.0.0.9,Windows 11\n"
                };
                for (int i = 0; i < files.Length; i += 2)
                {
                    // This makes the SCCM, Solarwinds and VAM folders; CreateDirectory does
                    // nothing for a folder that already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(install.Root, "DataExport", files[i])));
                    File.WriteAllText(Path.Combine(install.Root, "DataExport", files[i]), files[i + 1]);
                }
                ImportManagerTool tool = new ImportManagerTool();
                // Every rule runs once, in ascending value order as Enum.GetValues returns them,
                // so the order is the same on every run.
                foreach (ImportManagerTool.ImportRuleID id in Enum.GetValues(typeof(ImportManagerTool.ImportRuleID)))
                    tool.Import(id);

                MqCensusSessionCore session = install.Open();
                DataTable assets = Rows(session, VNProject.ProjTemplate.AssetManager, "Name", "Serial_Number", "Model", "Asset_Type", "Allocated_To", "Operating_System");
                Assert.Equal(new[] { "PC-1", "PC-2", "PH-1", "PH-2", "RTR-1", "SW-1" }, assets.Rows.Cast<DataRow>().Select(r => r["Name"].IfNull()).OrderBy(n => n));
                Assert.Equal("S1-NEW", Value(assets, "PC-1", "Serial_Number"));
                Assert.Equal("Latitude, 5440", Value(assets, "PC-1", "Model"));
                Assert.Equal("jdoe", Value(assets, "PC-1", "Allocated_To"));
                Assert.Equal("netops", Value(assets, "RTR-1", "Allocated_To"));
                Assert.Equal("Network Device", Value(assets, "SW-1", "Asset_Type"));
                Assert.Equal("Windows 11", Value(assets, "PC-2", "Operating_System"));
                Assert.Equal("16", Value(Rows(session, VNProject.ProjTemplate.SoftwareManager, "Name", "Version"), "Office", "Version"));
                Assert.Equal("jdoe@example.org", Value(Rows(session, VNProject.ProjTemplate.UserManager, "Name", "Email"), "jdoe", "Email"));
                Assert.Contains("Import_Sel_Software_SCCM: the file " + Path.Combine(install.Root, "DataExport", "SCCM/Software.csv") + " is not found", File.ReadAllText(MqEventLog.LogFile));
            }
        }
    }
}
