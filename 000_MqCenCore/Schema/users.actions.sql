-- Jobs of employees: [nID] is the employee (the user record); [Employment_Status] 3 is ended. tblUser_Employment serves when MULTIPLE_EMPLOYMENTS_ENABLED is 1, else tblUser.
ALTER TABLE [tblDts] ADD COLUMN [Status] INTEGER;
CREATE TABLE IF NOT EXISTS [tblUser_Employment] ([nID] INTEGER, [Job_Position] INTEGER, [Job_Title] INTEGER, [Department] INTEGER, [Unit] INTEGER, [Employment_Status] INTEGER, [End_Date] DATETIME, [End_Time] DATETIME);
CREATE TABLE IF NOT EXISTS [tblUser] ([nID] INTEGER, [Job_Position] INTEGER, [Job_Title] INTEGER, [Department] INTEGER, [Unit] INTEGER, [Employment_Status] INTEGER, [End_Date] DATETIME, [End_Time] DATETIME);
