-- The user account columns the connector rule AutoIntegrationCSUProdUsers (410) fills.
ALTER TABLE [tblDts] ADD COLUMN [First_Name] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Last_Name] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Email] TEXT;
