-- The assets project's fields that the service's maintenance steps read and write (field IDs 3100-3199),
-- the asset types (cost by type name) and the asset maintenance tasks of the organizational units.
ALTER TABLE [tblDts] ADD COLUMN [Asset_Type] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Cost] REAL;
ALTER TABLE [tblDts] ADD COLUMN [Purchase_Date] DATETIME;
ALTER TABLE [tblDts] ADD COLUMN [Warranty_Months] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Warranty_End_Date] DATETIME;
ALTER TABLE [tblDts] ADD COLUMN [Useful_Life_Years] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Current_Value] REAL;
ALTER TABLE [tblDts] ADD COLUMN [Organization] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Maintenance_Due] DATETIME;
ALTER TABLE [tblDts] ADD COLUMN [Is_Sample_Data] INTEGER;
INSERT OR IGNORE INTO [tblFields] ([nID], [Name], [Caption]) VALUES (3100, 'Cost', 'Cost'), (3101, 'Purchase_Date', 'Purchase Date'),
 (3102, 'Warranty_Months', 'Warranty Months'), (3103, 'Warranty_End_Date', 'Warranty End Date'), (3104, 'Useful_Life_Years', 'Useful Life Years'),
 (3105, 'Current_Value', 'Current Value');
CREATE TABLE IF NOT EXISTS [tblAssetTypes] ([nID] INTEGER PRIMARY KEY, [Name] TEXT UNIQUE, [Cost] REAL);
-- A task marks the assets of its organization (and asset type, when set) as due for maintenance every Interval_Days.
CREATE TABLE IF NOT EXISTS [tblMaintenanceTasks] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Organization] INTEGER, [Asset_Type] TEXT,
  [Interval_Days] INTEGER, [Last_Run] DATETIME);
