-- Users can be sample data that the service removes on request.
ALTER TABLE [tblDts] ADD COLUMN [Is_Sample_Data] INTEGER;
