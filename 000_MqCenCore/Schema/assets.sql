-- The assets datastore.
CREATE TABLE IF NOT EXISTS [tblFields] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Caption] TEXT, [FieldType] INTEGER, [ChoiceTable] TEXT, [ChoiceTable_DSType] INTEGER);
CREATE TABLE IF NOT EXISTS [tblDts] ([nID] INTEGER PRIMARY KEY, [Name] TEXT);
