-- The assets project's fields that the connector, Excel and Azure imports fill (field IDs 3200-3299).
ALTER TABLE [tblDts] ADD COLUMN [Serial_Number] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Manufacturer] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Model] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Operating_System] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [IP_Address] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [MAC_Address] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Asset_Type] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Allocated_To] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [ExternalID_Azure] TEXT;
INSERT OR IGNORE INTO [tblFields] ([nID], [Name], [Caption]) VALUES (3200, 'Name', 'Name'), (3201, 'Serial_Number', 'Serial Number'),
 (3202, 'Manufacturer', 'Manufacturer'), (3203, 'Model', 'Model'), (3204, 'Operating_System', 'Operating System'), (3205, 'IP_Address', 'IP Address'),
 (3206, 'MAC_Address', 'MAC Address'), (3207, 'Asset_Type', 'Asset Type'), (3208, 'Allocated_To', 'Allocated To'), (3209, 'ExternalID_Azure', 'ExternalID Azure');
