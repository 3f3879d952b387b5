-- Import rules: configuration records with Item_Type 4, [Entity_Type] and [Source_System] (ImportRule enums),
-- [Service_URL], [ClientID], [SecretKey], [Mapped_Fields] (JSON [{"FieldID":2001,"ExternalFieldName":"username"}, ...]),
-- [Default_Values] (JSON [{"FieldID":2006,"DefaultValue":"1"}, ...]), [MaximumItems] (0 = no limit); the schedule is
-- [Enabled], [Interval_Minutes], [Last_Run], [Run_Now]. Records 110 and 111 hold the OneRoster and PowerSchool settings:
-- the types to import (comma-separated: Students, Staff) and the organization PowerSchool users go to.
ALTER TABLE [tblDts] ADD COLUMN [Entity_Type] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Source_System] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Service_URL] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Mapped_Fields] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Default_Values] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Organization] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [MaximumItems] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Last_Run_Count] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Last_Run_Status] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [TypesToImport_OneRoster] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [TypesToImport_PowerSchool] TEXT;
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [TypesToImport_OneRoster]) VALUES (110, 'OneRoster', 1, 'Students,Staff');
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [TypesToImport_PowerSchool]) VALUES (111, 'PowerSchool', 1, 'Students,Staff');
