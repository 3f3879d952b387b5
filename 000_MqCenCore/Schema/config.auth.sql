-- Sign-in and OAuth2: [Token_URL] is the token endpoint an OAuth2 record's token is refreshed at (empty: Microsoft's for its [TenantID]);
-- record 1400 holds the product's public URL in [Value] (the base of the mail sign-in's redirect URI).
ALTER TABLE [tblDts] ADD COLUMN [Token_URL] TEXT;
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Value]) VALUES (1400, 'PUBLIC_URL', 1, 'http://localhost/connect/');
