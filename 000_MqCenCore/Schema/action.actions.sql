-- Actions (project 4): an action record per employee or resource action; [tblActionExec] holds the queued runs.
-- Action_Type: 1 change ticket, 2 command, 3 help desk ticket, 4 manual task, 5 e-mail, 6 approval, 7 directory task. Event_Type: 1 provisioning, 2 deprovisioning.
ALTER TABLE [tblDts] ADD COLUMN [Action_Type] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Event_Type] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Employee_ID] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Prev_Action] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Earliest_Start_Date] DATETIME;
ALTER TABLE [tblDts] ADD COLUMN [Description] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Command] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Arguments] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Email_To] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Approvers] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [AD_Account] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [AD_Task] TEXT;
CREATE TABLE IF NOT EXISTS [tblActionExec] ([nID] INTEGER PRIMARY KEY, [nActionID] INTEGER, [nStatus] INTEGER, [nEventType] INTEGER, [nTicketID] INTEGER, [dtChanged] DATETIME);
