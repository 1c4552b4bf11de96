-- The tables of a UDB driver database, with SQL Server Compact's column types.
CREATE TABLE UdbProperties (Name nvarchar(100) PRIMARY KEY, Value nvarchar(4000));
CREATE TABLE Drivers (ID int PRIMARY KEY, Class nvarchar(100));
CREATE TABLE Hardware (ID int PRIMARY KEY, HwPnpId nvarchar(400));
CREATE TABLE DriverHardware (DriverId int, HardwareId int);
CREATE TABLE SupportFiles (ID int PRIMARY KEY, PathFromRepositoryRoot nvarchar(400), CompressedFileLength bigint, CompressedCrc bigint, Crc bigint);
CREATE TABLE DriverSupportFiles (DriverId int, SupportFileId int, PkgInstallPath nvarchar(400));
CREATE TABLE DriverOperatingSystems (DriverId int, OsId int, IsSigned bit);
CREATE TABLE DriverOperatingSystemTriggers (DriverId int, OsId int, TriggerPattern nvarchar(400));
