-- DorbeBex database schema, in its plainest working form: the tables and columns that the service
-- reads and writes, before cache.IniSql adds the columns it upgrades. Load it into the site database
-- and into each company database (DataFunction 2 and 3).

CREATE TABLE dbo.IntDevServe (
    ID int IDENTITY(1,1) PRIMARY KEY,
    ServeName nvarchar(50), ServeDes nvarchar(100), ServePath nvarchar(100), ServeStatu nvarchar(100),
    StartTime datetime, EndTime datetime, IsEnable bit, SpanTime int)

INSERT INTO dbo.IntDevServe (ServeName, ServeDes, ServePath, ServeStatu, StartTime, EndTime, IsEnable, SpanTime)
VALUES (N'DorbeBex', N'汉王云服务', N'', N'结束服务', getdate(), getdate(), 1, 5)

CREATE TABLE dbo.SysLog (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Category varchar(20), UserID int, UserName varchar(20), ClientIP varchar(20), ClientName varchar(40),
    [Level] varchar(20), LogDate datetime, [Message] nvarchar(max), LogType varchar(100))

CREATE TABLE dbo.Machines_sn (ID int IDENTITY(1,1) PRIMARY KEY, machine_sn varchar(50))

CREATE TABLE dbo.Enterprise (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Code varchar(50), DBName varchar(50), Status int, RegDate datetime, EndDate datetime)

-- The terminals of every company database (DataFunction 2 and 3).
CREATE TABLE dbo.vv_machines (
    Id int IDENTITY(1,1) PRIMARY KEY,
    [db_name] varchar(50), machine_sn varchar(50), Area varchar(50), AreaName nvarchar(50),
    devType int, devTypeUse varchar(50), inout int DEFAULT 0, InSchool int DEFAULT 0,
    MachineAlias nvarchar(50), Deleted int DEFAULT 0)

CREATE TABLE dbo.machines (
    ID int IDENTITY(1,1) PRIMARY KEY,
    machine_sn varchar(50), MachineAlias nvarchar(50), Area varchar(50), AreaName nvarchar(50),
    devType int, devTypeUse varchar(50), inout int DEFAULT 0, PZNO varchar(50), Deleted int DEFAULT 0,
    CNTTimes datetime, edition varchar(50), ip varchar(50), record_count varchar(20), usercount varchar(20))

CREATE TABLE dbo.cyQiYu (ID int IDENTITY(1,1) PRIMARY KEY, QyNO varchar(50), QyName nvarchar(50))

CREATE TABLE dbo.wmMjDevice (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Area_bh varchar(50), DeviceName nvarchar(50), devType int, MachineNumber int, MachineAlias nvarchar(50))

CREATE TABLE dbo.MachineOperComm (
    id int IDENTITY(1,1) PRIMARY KEY,
    machine_sn varchar(50), CommandNum varchar(20), EmpName nvarchar(50), Kaoqinhao varchar(50), empid int,
    opersing int, remark nvarchar(200), OperTime datetime)

CREATE TABLE dbo.MachineEmp (
    ID int IDENTITY(1,1) PRIMARY KEY,
    machine_sn varchar(50), Kaoqinhao varchar(50), MacEmpName nvarchar(50), AddTime datetime,
    IC varchar(50), IdCard varchar(50), DeptID int)

CREATE TABLE dbo.machineuser (ID int IDENTITY(1,1) PRIMARY KEY, empid int, yzfs varchar(10), EmpCard varchar(50))

CREATE TABLE dbo.EmpInfo (
    EmpID int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(50), Kaoqinhao varchar(50), Gonghao varchar(50), Shenfenzheng varchar(50), cardnumber varchar(50),
    Status int DEFAULT 1, DeptID int, UP_GuID_WO varchar(50), UpdateTime datetime, yzfs varchar(10),
    inout int, lasttime datetime, EmpPhotoNow varchar(200))

CREATE TABLE dbo.RsEmpPhoto (ID int IDENTITY(1,1) PRIMARY KEY, EmpID int, ByteData image)

CREATE TABLE dbo.kqphotoes_temp (
    id int IDENTITY(1,1) PRIMARY KEY,
    badgenumber varchar(50), checktime datetime, photopath varchar(300), photoname varchar(250),
    machine_sn varchar(50), flag int, webip varchar(50), DeptID int)

CREATE TABLE dbo.kqphotoes (
    id int IDENTITY(1,1) PRIMARY KEY,
    badgenumber varchar(50), checktime datetime, photopath varchar(300), photoname varchar(250),
    machine_sn varchar(50), flag int, webip varchar(50), DeptID int)

CREATE TABLE dbo.kqphotoes1Days (
    id int IDENTITY(1,1) PRIMARY KEY,
    badgenumber varchar(50), checktime datetime, photopath varchar(300), photoname varchar(250),
    machine_sn varchar(50), flag int, webip varchar(50), DeptID int)

CREATE TABLE dbo.KqJLLS_temp (
    id int IDENTITY(1,1) PRIMARY KEY,
    BadgeNumber varchar(50), CheckTime datetime, CheckType int, NerifyCode int, MachineID int, AreaID int,
    machine_sn varchar(50), flag int, everyday int, cardid varchar(50), door varchar(10), inout int,
    DeptID int, Sensorid varchar(50))

CREATE TABLE dbo.KqJLLS (
    id int IDENTITY(1,1) PRIMARY KEY,
    BadgeNumber varchar(50), CheckTime datetime, CheckType int, NerifyCode int, MachineID int, AreaID int,
    machine_sn varchar(50), flag int, everyday int, cardid varchar(50), door varchar(10), inout int,
    DeptID int, Sensorid varchar(50))

CREATE TABLE dbo.KqJLLS1Days (
    id int IDENTITY(1,1) PRIMARY KEY,
    BadgeNumber varchar(50), CheckTime datetime, CheckType int, NerifyCode int, MachineID int, AreaID int,
    machine_sn varchar(50), flag int, everyday int, cardid varchar(50), door varchar(10), inout int,
    DeptID int, Sensorid varchar(50))

CREATE TABLE dbo.KqTemperature (
    id int IDENTITY(1,1) PRIMARY KEY,
    EmpID int, MachineID int, Area varchar(50), Temperature decimal(9,2), checktime datetime,
    photopath varchar(300), photoname varchar(250), EveryDay int)

CREATE TABLE dbo.FKEmpInOut (
    id int IDENTITY(1,1) PRIMARY KEY,
    Checktime datetime, Photopath varchar(300), Photoname varchar(250), EveryDay int, MachineID int,
    Kaoqinhao varchar(50), temperature decimal(9,2))

CREATE TABLE dbo.SSRoomKqJl (
    id int IDENTITY(1,1) PRIMARY KEY,
    badgenumber varchar(50), checktime datetime, checktype int, machine_sn varchar(50), machineID int,
    AreaID int, empid int, inout int)

CREATE TABLE dbo.MeetingAttenJL (
    id int IDENTITY(1,1) PRIMARY KEY,
    badgenumber varchar(50), checktime datetime, checktype int, machine_sn varchar(50), MachineID int,
    AreaID int, flag int, inout int, EmpID int)

CREATE TABLE dbo.wmMjjl (
    id int IDENTITY(1,1) PRIMARY KEY,
    checktime datetime, type int, DevSN varchar(50), badgenumber varchar(50), FromTable varchar(50),
    EmpID int, InOut int)
GO

-- Moves the raw records into the record tables.
CREATE PROCEDURE dbo.P_KqJLDeal
AS
BEGIN
    INSERT INTO KqJLLS (BadgeNumber, CheckTime, CheckType, NerifyCode, MachineID, AreaID, machine_sn, flag, everyday, cardid, door, inout, DeptID, Sensorid)
    SELECT BadgeNumber, CheckTime, CheckType, NerifyCode, MachineID, AreaID, machine_sn, flag, everyday, cardid, door, inout, DeptID, Sensorid FROM KqJLLS_temp
    INSERT INTO KqJLLS1Days (BadgeNumber, CheckTime, CheckType, NerifyCode, MachineID, AreaID, machine_sn, flag, everyday, cardid, door, inout, DeptID, Sensorid)
    SELECT BadgeNumber, CheckTime, CheckType, NerifyCode, MachineID, AreaID, machine_sn, flag, everyday, cardid, door, inout, DeptID, Sensorid FROM KqJLLS_temp
    DELETE FROM KqJLLS_temp
END
GO

-- Moves the record photos into the photo tables.
CREATE PROCEDURE dbo.P_KqPhotoesDeal
AS
BEGIN
    INSERT INTO kqphotoes (badgenumber, checktime, photopath, photoname, machine_sn, flag, webip, DeptID)
    SELECT badgenumber, checktime, photopath, photoname, machine_sn, flag, webip, DeptID FROM kqphotoes_temp
    INSERT INTO kqphotoes1Days (badgenumber, checktime, photopath, photoname, machine_sn, flag, webip, DeptID)
    SELECT badgenumber, checktime, photopath, photoname, machine_sn, flag, webip, DeptID FROM kqphotoes_temp
    DELETE FROM kqphotoes_temp
END
GO
