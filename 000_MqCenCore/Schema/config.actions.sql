-- Where the e-mail action sends (1600: HostName, Port, Username, Password, [Value] the sender) and the directory task works (1601: HostName, Port, Username the bind DN, Password, Domain the base DN).
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [HostName], [Port], [Value]) VALUES (1600, 'ActionEmailNotification', 3, '127.0.0.1', 25, 'actions@localhost');
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [HostName], [Port]) VALUES (1601, 'ActionDirectory', 3, '127.0.0.1', 389);
