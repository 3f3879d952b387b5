-- The user account fields the imports fill; [Location] and [Organization] hold IDs from census.db.
ALTER TABLE [tblDts] ADD COLUMN [First_Name] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Last_Name] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Email] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Location] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Organization] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Category] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [ExternalID] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [ExternalID_PowerSchool] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Homeroom_Teacher] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Last_Imported_Date] DATETIME;
ALTER TABLE [tblDts] ADD COLUMN [Needs_Attention_Not_Seen_Recently] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [State] INTEGER;
-- The groups each user is in (e.g. Students, Teachers).
CREATE TABLE IF NOT EXISTS [tblUserGroups] ([UserID] INTEGER, [GroupName] TEXT, PRIMARY KEY ([UserID], [GroupName]));
