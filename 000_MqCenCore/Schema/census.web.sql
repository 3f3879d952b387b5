-- The web service's rows: logons with their tokens, virtual directories, web views and their reports, view sessions and icons.
CREATE TABLE IF NOT EXISTS [tblLogons] ([nID] INTEGER PRIMARY KEY, [LogonName] TEXT, [Token] TEXT, [dExpiration] DATETIME);
CREATE TABLE IF NOT EXISTS [tblVirtualDirs] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [MaxSessions] INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS [tblWebViews] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [ProjectID] INTEGER);
CREATE TABLE IF NOT EXISTS [tblReports] ([nID] INTEGER PRIMARY KEY, [ViewID] INTEGER, [Name] TEXT);
CREATE TABLE IF NOT EXISTS [tblViewSessions] ([nID] INTEGER PRIMARY KEY, [LogonID] INTEGER, [ViewID] INTEGER, [VDName] TEXT);
-- An icon of a view (RecordID 0; TypeID 0 is the view's default) or of a record; PathType 1: [Path] is an image file (relative to the install), 0: a path to redirect to.
CREATE TABLE IF NOT EXISTS [tblIcons] ([nID] INTEGER PRIMARY KEY, [ProjectID] INTEGER NOT NULL DEFAULT 0, [RecordID] INTEGER NOT NULL DEFAULT 0,
  [ViewID] INTEGER NOT NULL DEFAULT 0, [TypeID] INTEGER NOT NULL DEFAULT 0, [Path] TEXT, [PathType] INTEGER NOT NULL DEFAULT 0);
