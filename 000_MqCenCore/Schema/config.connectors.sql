-- The connector import rules that ImportManagerTool runs (record ID = ImportManagerTool.ImportRuleID): the CSV file under
-- DataExport, the target project, the mappings "Column=CSV header;..." (first = key; "text" = constant) and whether missing records are created.
ALTER TABLE [tblDts] ADD COLUMN [Import_File] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Target_Project] INTEGER;
ALTER TABLE [tblDts] ADD COLUMN [Field_Mappings] TEXT;
ALTER TABLE [tblDts] ADD COLUMN [Create_New] INTEGER;
INSERT OR IGNORE INTO [tblDts] ([nID], [Name], [Item_Type], [Import_File], [Target_Project], [Create_New], [Field_Mappings]) VALUES
 (400, 'Import_Sel_Hardware_SCCM', 4, 'SCCM/Hardware.csv', 2, 1, 'Name=Name;Serial_Number=SerialNumber;Manufacturer=Manufacturer;Model=Model;Operating_System=OperatingSystem;Asset_Type="Computer"'),
 (401, 'Import_Sel_Software_SCCM', 4, 'SCCM/Software.csv', 3, 1, 'Name=ProductName;Publisher=Publisher;Version=ProductVersion'),
 (402, 'Import_Sel_NetDev_SCCM', 4, 'SCCM/NetworkDevices.csv', 2, 1, 'Name=Name;IP_Address=IPAddress;MAC_Address=MACAddress;Asset_Type="Network Device"'),
 (403, 'Import_SCCMToPhoneAssets', 4, 'SCCM/Phones.csv', 2, 1, 'Name=DeviceName;Serial_Number=SerialNumber;Model=Model;Asset_Type="Phone"'),
 (404, 'Import_SCCMToAssets', 4, 'SCCM/Assets.csv', 2, 1, 'Name=Name;Serial_Number=SerialNumber;Manufacturer=Manufacturer;Model=Model'),
 (405, 'Import_SCCMToAllocations', 4, 'SCCM/Allocations.csv', 2, 0, 'Name=ComputerName;Allocated_To=UserName'),
 (406, 'Import_SolarWindsToAssets', 4, 'Solarwinds/Assets.csv', 2, 1, 'Name=NodeName;IP_Address=IPAddress;Manufacturer=Vendor;Model=MachineType;Asset_Type="Network Device"'),
 (407, 'Import_SolarWindsToAllocations', 4, 'Solarwinds/Allocations.csv', 2, 0, 'Name=NodeName;Allocated_To=UserName'),
 (408, 'AutoIntegrationCSUProdAssets', 4, 'VAM/Assets.csv', 2, 1, 'Name=Name;Serial_Number=SerialNumber;Manufacturer=Manufacturer;Model=Model'),
 (409, 'AutoIntegrationCSUProdSoftware', 4, 'VAM/Software.csv', 3, 1, 'Name=Name;Publisher=Publisher;Version=Version'),
 (410, 'AutoIntegrationCSUProdUsers', 4, 'VAM/Users.csv', 8, 1, 'Name=UserName;Email=Email;First_Name=FirstName;Last_Name=LastName'),
 (411, 'AutoIntegrationPhoneAssets', 4, 'VAM/Phones.csv', 2, 1, 'Name=Name;Serial_Number=SerialNumber;Model=Model;Asset_Type="Phone"'),
 (412, 'AutoIntegrationVectorDiscovery', 4, 'VAM/Discovery.csv', 2, 1, 'Name=Name;IP_Address=IPAddress;MAC_Address=MACAddress;Operating_System=OperatingSystem');
