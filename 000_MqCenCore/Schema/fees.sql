-- The fees project (51): each fee carries the money transaction made for it.
CREATE TABLE IF NOT EXISTS [tblFields] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Caption] TEXT, [FieldType] INTEGER, [ChoiceTable] TEXT, [ChoiceTable_DSType] INTEGER);
CREATE TABLE IF NOT EXISTS [tblDts] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Amount] REAL, [Related_Money_Transaction] INTEGER, [Is_Sample_Data] INTEGER);
