-- The projects the actions make records in: change tickets, help desk tickets, manual tasks, approvals.
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (5, 'Change Management', 'changes', '');
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (6, 'Help Desk', 'helpdesk', '');
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (7, 'Tasks', 'tasks', '');
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (20, 'Approvals', 'approvals', '');
