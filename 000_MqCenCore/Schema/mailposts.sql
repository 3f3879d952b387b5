-- The email-posting project's datastore: one record per posted mail, its attachments in [tblAttachments].
CREATE TABLE IF NOT EXISTS [tblFields] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Caption] TEXT, [FieldType] INTEGER, [ChoiceTable] TEXT, [ChoiceTable_DSType] INTEGER);
CREATE TABLE IF NOT EXISTS [tblDts] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Subject] TEXT, [Sender] TEXT, [Body] TEXT, [Received] DATETIME,
  [Attachments] TEXT, [Email_UID] TEXT, [Mailbox] TEXT);
CREATE TABLE IF NOT EXISTS [tblAttachments] ([nID] INTEGER PRIMARY KEY, [RecordID] INTEGER, [FileName] TEXT, [Content] BLOB);
