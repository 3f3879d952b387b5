-- The money transactions project (50): one record per transaction, with the record it was made for.
CREATE TABLE IF NOT EXISTS [tblFields] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Caption] TEXT, [FieldType] INTEGER, [ChoiceTable] TEXT, [ChoiceTable_DSType] INTEGER);
CREATE TABLE IF NOT EXISTS [tblDts] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Amount] REAL, [Transaction_Date] DATETIME,
  [Source_Project] INTEGER, [Source_Record] INTEGER);
