-- Resources (project 15): [Status] 4 provisioned, 5 deprovisioned, 9 being deprovisioned; [tblActRes] links actions, [tblEmpRes] employees (by job position or role).
ALTER TABLE [tblDts] ADD COLUMN [Status] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [nUsageType] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [tShowInSummary] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Expiry_Date] DATETIME;
ALTER TABLE [tblDts] ADD COLUMN [Requested_Status] INTEGER;
CREATE TABLE IF NOT EXISTS [tblActRes] ([nActID] INTEGER, [nResID] INTEGER, [nResStatus] INTEGER);
CREATE TABLE IF NOT EXISTS [tblEmpRes] ([nEmpID] INTEGER, [nResID] INTEGER, [nRoleID] INTEGER);
