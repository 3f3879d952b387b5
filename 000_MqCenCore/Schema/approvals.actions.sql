-- Records made by actions: [Action_ID] is the run ([tblActionExec].[nID]); [Status] Open/Closed (tickets), Open/Done (tasks), Pending/Approved/Rejected (approvals).
CREATE TABLE IF NOT EXISTS [tblFields] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Caption] TEXT, [FieldType] INTEGER, [ChoiceTable] TEXT, [ChoiceTable_DSType] INTEGER);
CREATE TABLE IF NOT EXISTS [tblDts] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Description] TEXT, [Status] TEXT, [Action_ID] INTEGER, [Employee_ID] INTEGER, [Approver] TEXT);
