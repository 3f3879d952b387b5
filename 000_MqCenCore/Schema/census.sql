-- The census database: the projects of the install. [DataStore] names the project's main datastore file (<name>.db).
CREATE TABLE IF NOT EXISTS [tblProjects] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [DataStore] TEXT, [Features] TEXT);
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (1, 'Settings', 'config', '');
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (2, 'Assets', 'assets', '');
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (3, 'Software', 'software', '');
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (4, 'Actions', 'action', '');
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (8, 'Users', 'users', '');
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (15, 'Resources', 'asset', '');
