-- The software project: installations (records) of an asset type, the software asset instances of each
-- asset type (licences) and the allocations of instances to installations.
ALTER TABLE [tblDts] ADD COLUMN [Asset_Type] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Is_Sample_Data] INTEGER;
INSERT OR IGNORE INTO [tblFields] ([nID], [Name], [Caption]) VALUES (7000, 'Asset_Type', 'Asset Type');
CREATE TABLE IF NOT EXISTS [tblAssetInstances] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Asset_Type] TEXT);
CREATE TABLE IF NOT EXISTS [tblAllocations] ([nID] INTEGER PRIMARY KEY, [Asset_Instance] INTEGER UNIQUE, [Installation] INTEGER UNIQUE);
