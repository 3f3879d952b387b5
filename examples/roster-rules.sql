-- The OneRoster and PowerSchool import rules of the examples, entered as an administrator would (README):
--   cd "$VN_INSTALL_DIR/Data" && sqlite3 config.db < examples/roster-rules.sql
-- Both services are the stand-in server on 127.0.0.1:8089 with its sample data. Field IDs are UserAccount.DtsFields
-- (2001 Name, 2002 First_Name, 2003 Last_Name, 2004 Email, 2005 Location, 2007 Category, 2008 ExternalID,
-- 2009 ExternalID_PowerSchool, 2010 Homeroom_Teacher); 2100 is the school's own field Bus_Route, filled from the
-- PowerSchool extension table u_student ("EXT.<table>.<field>"). Running it again puts the rules back as they are here.
DELETE FROM [tblDts] WHERE [Item_Type] = 4 AND [Name] IN ('OneRoster users', 'PowerSchool users');
INSERT INTO [tblDts] ([Name], [Item_Type], [Entity_Type], [Source_System], [Enabled], [Interval_Minutes], [Run_Now], [Service_URL], [ClientID], [SecretKey], [Mapped_Fields]) VALUES
 ('OneRoster users', 4, 1, 1, 1, 1440, 1, 'http://127.0.0.1:8089/', 'or-client', 'or-secret',
  '[{"FieldID":2001,"ExternalFieldName":"username"},{"FieldID":2002,"ExternalFieldName":"givenName"},{"FieldID":2003,"ExternalFieldName":"familyName"},
    {"FieldID":2004,"ExternalFieldName":"email"},{"FieldID":2008,"ExternalFieldName":"sourceId"},{"FieldID":2005,"ExternalFieldName":"orgs.Item.sourceId"},
    {"FieldID":2010,"ExternalFieldName":"metadata.homeroom"}]'),
 ('PowerSchool users', 4, 2, 2, 1, 1440, 1, 'http://127.0.0.1:8089/', 'ps-client', 'ps-secret',
  '[{"FieldID":2001,"ExternalFieldName":"student_username"},{"FieldID":2001,"ExternalFieldName":"teacher_username"},{"FieldID":2001,"ExternalFieldName":"admin_username"},
    {"FieldID":2002,"ExternalFieldName":"name.first_name"},{"FieldID":2003,"ExternalFieldName":"name.last_name"},
    {"FieldID":2004,"ExternalFieldName":"contact_info.email"},{"FieldID":2004,"ExternalFieldName":"emails.work_email"},
    {"FieldID":2009,"ExternalFieldName":"id"},{"FieldID":2005,"ExternalFieldName":"school_enrollment.school_id"},
    {"FieldID":2010,"ExternalFieldName":"schedule_setup.home_room"},{"FieldID":2007,"ExternalFieldName":"school_affiliations.school_affiliation.Item.type"},
    {"FieldID":2100,"ExternalFieldName":"EXT.u_student.bus_route"}]');
ATTACH DATABASE 'users.db' AS [users];
INSERT OR IGNORE INTO [users].[tblFields] ([nID], [Name], [Caption], [FieldType]) VALUES (2100, 'Bus_Route', 'Bus route', 0);
-- (On a second run this line reports the duplicate column and changes nothing.)
ALTER TABLE [users].[tblDts] ADD COLUMN [Bus_Route] TEXT;
