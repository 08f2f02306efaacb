-- HR database tables that the service reads and writes, and the procedure SP_DDReciveData (MariaDB).
-- Flags and numbers are INT: the driver reads TINYINT(1)/BIT back as True/False.

CREATE TABLE IF NOT EXISTS DdAttCardBasic (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  AppName VARCHAR(100) NOT NULL DEFAULT '',
  AppKey VARCHAR(100),
  AppSecret VARCHAR(200),
  UserCondition VARCHAR(1000) NOT NULL DEFAULT '',
  CheckDateFrom DATETIME NULL,
  CheckDateTo DATETIME NULL,
  EnableAytoSync INT NOT NULL DEFAULT 0,
  AutoSyncUserCondition VARCHAR(1000) NOT NULL DEFAULT '',
  AutoSyncTime INT NULL,
  AutoSyncMinutes INT NULL,
  DefaultDate INT NULL,
  LastAutoSyncTime DATETIME NULL,
  AutoAsyncErrCount INT NOT NULL DEFAULT 0,
  SyncTimeType INT NULL,
  AutoSyncType INT NULL,
  TimeType0 INT NOT NULL DEFAULT 0, TimeType1 INT NOT NULL DEFAULT 0, TimeType2 INT NOT NULL DEFAULT 0,
  TimeType3 INT NOT NULL DEFAULT 0, TimeType4 INT NOT NULL DEFAULT 0, TimeType5 INT NOT NULL DEFAULT 0,
  TimeType6 INT NOT NULL DEFAULT 0, TimeType7 INT NOT NULL DEFAULT 0, TimeType8 INT NOT NULL DEFAULT 0,
  TimeType9 INT NOT NULL DEFAULT 0, TimeType10 INT NOT NULL DEFAULT 0, TimeType11 INT NOT NULL DEFAULT 0,
  TimeType12 INT NOT NULL DEFAULT 0, TimeType13 INT NOT NULL DEFAULT 0, TimeType14 INT NOT NULL DEFAULT 0,
  TimeType15 INT NOT NULL DEFAULT 0, TimeType16 INT NOT NULL DEFAULT 0, TimeType17 INT NOT NULL DEFAULT 0,
  TimeType18 INT NOT NULL DEFAULT 0, TimeType19 INT NOT NULL DEFAULT 0, TimeType20 INT NOT NULL DEFAULT 0,
  TimeType21 INT NOT NULL DEFAULT 0, TimeType22 INT NOT NULL DEFAULT 0, TimeType23 INT NOT NULL DEFAULT 0
);

-- Employees; A0188 is the employee id, and the DingTalk user id unless DDFieldMap names another column.
CREATE TABLE IF NOT EXISTS A01 (
  A0188 INT PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS DDFieldMap (
  UserId VARCHAR(50) NOT NULL
);

CREATE TABLE IF NOT EXISTS Dd_Card (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  UserId VARCHAR(50),
  Card_Date DATETIME(3),
  Card_Time DATETIME(3),
  SourceType VARCHAR(50),
  UserAddress VARCHAR(500),
  OutsideRemark VARCHAR(500),
  OpDate DATETIME,
  OpName VARCHAR(50),
  locationResult VARCHAR(20),
  deviceId VARCHAR(50),
  DdAttCardBasicId INT,
  invalidRecordType VARCHAR(20),
  invalidRecordMsg VARCHAR(100),
  timeResult VARCHAR(200)
);

CREATE TABLE IF NOT EXISTS DdSyncLog (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  UserIds TEXT,
  ErrCode VARCHAR(50),
  ErrMsg VARCHAR(1000),
  SyncDate VARCHAR(100),
  SyncType VARCHAR(50),
  Remark VARCHAR(500),
  OpDate DATETIME
);

-- The HR system's own card table.
CREATE TABLE IF NOT EXISTS KCard (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  DdCardId INT NOT NULL UNIQUE,
  UserId VARCHAR(50),
  Card_Time DATETIME(3),
  SourceType VARCHAR(50)
);

DROP PROCEDURE IF EXISTS SP_DDReciveData;
DELIMITER //
-- Copies the account's Dd_Card rows of the window into KCard, once each.
CREATE PROCEDURE SP_DDReciveData(IN p_begin_time VARCHAR(30), IN p_end_time VARCHAR(30), IN p_DdAttCardBasicId INT)
BEGIN
  INSERT INTO KCard(DdCardId, UserId, Card_Time, SourceType)
  SELECT d.Id, d.UserId, d.Card_Time, d.SourceType FROM Dd_Card d
  WHERE d.DdAttCardBasicId = p_DdAttCardBasicId AND d.Card_Time >= p_begin_time AND d.Card_Time <= p_end_time
    AND NOT EXISTS (SELECT 1 FROM KCard k WHERE k.DdCardId = d.Id);
END //
DELIMITER ;
