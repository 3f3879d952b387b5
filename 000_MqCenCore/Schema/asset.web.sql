-- The resources project's URL field: VNS/GetDTSRecordID finds a record by the address it holds.
ALTER TABLE [tblDts] ADD COLUMN [URL] TEXT;
INSERT OR IGNORE INTO [tblFields] ([nID], [Name], [Caption]) VALUES (6000, 'URL', 'URL');
