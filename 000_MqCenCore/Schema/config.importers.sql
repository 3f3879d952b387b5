-- The Excel, JAMF and Azure import rules, off until an administrator enables them: [Import_File] is the workbook
-- (under DataExport, or a full path); 415 needs the JAMF API address in [Service_URL] and its [Username] and [Password];
-- 416 is the MSAzure record whose token SetupAuthentication saves. Field IDs: UserAccount 2001-2008, assets 3200-3209.
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Entity_Type], [Source_System], [Enabled], [Interval_Minutes], [Import_File], [Service_URL], [Mapped_Fields]) VALUES
 (413, 'Excel users', 4, 3, 5, 0, 1440, 'Users.xlsx', NULL,
  '[{"FieldID":2001,"ExternalFieldName":"User Name"},{"FieldID":2002,"ExternalFieldName":"First Name"},{"FieldID":2003,"ExternalFieldName":"Last Name"},{"FieldID":2004,"ExternalFieldName":"Email"},{"FieldID":2005,"ExternalFieldName":"Location"},{"FieldID":2006,"ExternalFieldName":"Organization","CreateChoiceValIfMissing":true}]'),
 (414, 'Excel assets', 4, 5, 5, 0, 1440, 'Assets.xlsx', NULL,
  '[{"FieldID":3200,"ExternalFieldName":"Name"},{"FieldID":3201,"ExternalFieldName":"Serial Number"},{"FieldID":3202,"ExternalFieldName":"Manufacturer"},{"FieldID":3203,"ExternalFieldName":"Model"},{"FieldID":3207,"ExternalFieldName":"Asset Type"},{"FieldID":3208,"ExternalFieldName":"Allocated To"}]'),
 (415, 'JAMF users', 4, 3, 6, 0, 1440, NULL, '',
  '[{"FieldID":2001,"ExternalFieldName":"name"},{"FieldID":2004,"ExternalFieldName":"email"}]'),
 (416, 'MSAzure', 4, 3, 7, 0, 1440, NULL, 'https://graph.microsoft.com',
  '[{"FieldID":2001,"ExternalFieldName":"userPrincipalName"},{"FieldID":2002,"ExternalFieldName":"givenName"},{"FieldID":2003,"ExternalFieldName":"surname"},{"FieldID":2004,"ExternalFieldName":"mail"},{"FieldID":2008,"ExternalFieldName":"id"}]');
