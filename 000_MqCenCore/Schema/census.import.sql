-- Locations (Level 1 country, 2 city, 3 school; [ParentID] the location above; [Status] 1 active) and organizations.
CREATE TABLE IF NOT EXISTS [tblLocations] ([nID] INTEGER PRIMARY KEY, [ShortName] TEXT, [Level] INTEGER, [Country] TEXT, [City] TEXT, [ParentID] INTEGER, [Status] INTEGER);
CREATE TABLE IF NOT EXISTS [tblOrganizations] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [ExternalID_PowerSchool] TEXT);
