-- The email-posting project: mail read from its mailboxes is posted as its records.
INSERT OR IGNORE INTO [tblProjects] ([nID], [Name], [DataStore], [Features]) VALUES (30, 'Mail Postings', 'mailposts', 'EmailPosting');
