-- The configuration project: settings, schedules, import rules, mail integrations, OAuth2 and Azure records.
CREATE TABLE IF NOT EXISTS [tblFields] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Caption] TEXT, [FieldType] INTEGER, [ChoiceTable] TEXT, [ChoiceTable_DSType] INTEGER);
CREATE TABLE IF NOT EXISTS [tblDts] ([nID] INTEGER PRIMARY KEY, [Name] TEXT, [Item_Type] INTEGER, [Value] TEXT,
  [Enabled] INTEGER, [Interval_Minutes] INTEGER, [Last_Run] DATETIME, [Run_Now] INTEGER, [UseLocalConnector] INTEGER, [Change_the_Status_of_the_User_to] INTEGER,
  [Method] TEXT, [Domain] TEXT, [HostName] TEXT, [Port] INTEGER, [Username] TEXT, [Password] TEXT,
  [AccessToken] TEXT, [RefreshToken] TEXT, [ExpirationDate] DATETIME, [ClientID] TEXT, [SecretKey] TEXT, [TenantID] TEXT, [Scope] TEXT,
  [MailClientID] TEXT, [MailSecret] TEXT, [Configuration] TEXT);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Interval_Minutes]) VALUES (101, 'UseSCCMConnector', 2, 0);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Interval_Minutes]) VALUES (102, 'UseSolarWindsConnector', 2, 0);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Interval_Minutes]) VALUES (103, 'UseVecDiscoveryConnector', 2, 0);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Interval_Minutes]) VALUES (104, 'AutoDISCInSWInventory', 2, 0);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Interval_Minutes]) VALUES (105, 'ActionsRunner', 2, 0);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Interval_Minutes]) VALUES (106, 'DailyDepreciation', 2, 1440);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Interval_Minutes]) VALUES (107, 'DailyReconcileInstasWithAssets', 2, 1440);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Interval_Minutes]) VALUES (108, 'UserChangeStatusTo', 2, 1440);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Interval_Minutes]) VALUES (109, 'RemoveSampleData', 2, 0);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type]) VALUES (201, 'ACTION_EXEC_MODE', 1);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type]) VALUES (202, 'DelayInMinutesDueToUserPositionImports', 1);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Value]) VALUES (203, 'Imap_ToggleRead', 1, '1');
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Value]) VALUES (204, 'IntegrationTidyCleaningLibrary', 1, '0');
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Value]) VALUES (205, 'MULTIPLE_EMPLOYMENTS_ENABLED', 1, '0');
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Value]) VALUES (206, 'SYSTEM_ENABLE_AZURE_AUTH', 1, '0');
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type]) VALUES (207, 'SmtpClient_ProxyConfigurations', 3);
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Value]) VALUES (208, 'UI_CONTEXT', 1, 'en-US');
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Value]) VALUES (301, 'EmailIntegrationConnectTimeout', 1, '30');
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Value]) VALUES (302, 'EmailIntegrationReadTimeout', 1, '30');
