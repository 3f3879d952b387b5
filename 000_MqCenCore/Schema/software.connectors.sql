-- The software project's fields that the connector imports fill.
ALTER TABLE [tblDts] ADD COLUMN [Publisher] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Version] TEXT;
