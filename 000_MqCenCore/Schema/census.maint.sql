-- The money transactions project, the fees project whose records each carry one, and the organizations' KPIs.
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (50, 'Money Transactions', 'money', '');
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (51, 'Fees', 'fees', '');
CREATE TABLE IF NOT EXISTS [tblOrganizationKPIs] ([Organization] INTEGER PRIMARY KEY, [Users] INTEGER, [Assets] INTEGER, [Updated] DATETIME);
