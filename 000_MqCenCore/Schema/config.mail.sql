-- Mail integrations: configuration records with Item_Type 5. [Name], [Enabled], [HostName], [Port] and [Password] are shared columns;
-- [Project] is the ID of the email-posting project the mail is posted to, [TimeStamp] the time from which mail is taken when no UID is stored,
-- [ConfigurationItemID] the OAuth2 record the mailbox signs in with (none: it signs in with its password).
ALTER TABLE [tblDts] ADD COLUMN [EMailAddress] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Mailbox] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Project] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [LastProcessedEmailUID] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [TimeStamp] DATETIME;
ALTER TABLE [tblDts] ADD COLUMN [Failed_Email_UIDs] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [ConfigurationItemID] INTEGER;
