-- 中控端的本地库与云端库共用此表结构：mysql <库名> < schema.sql
CREATE TABLE IF NOT EXISTS parkingrecords (
  parkingRecordsID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  userID INT,
  numberPlate VARCHAR(20),
  parkingSpaceID INT,
  garageID INT,
  parkingRecordsState INT,
  realParkTime VARCHAR(20),
  realGetTime VARCHAR(20),
  receiptNum INT,
  parkingPrice INT
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS paymentScheme (
  paymentSchemeID INT NOT NULL PRIMARY KEY,
  schemeType INT UNSIGNED NOT NULL,
  freeTime INT NOT NULL,
  firstChargeTime INT NOT NULL,
  firstCharge INT NOT NULL,
  chargeInterval INT NOT NULL,
  intervalCharge INT NOT NULL,
  upperBound INT NOT NULL,
  eachCharge INT NOT NULL,
  overnightCharge INT NOT NULL,
  startChargeTime VARCHAR(20) NOT NULL,
  endChargeTime VARCHAR(20) NOT NULL,
  chargeStandard INT NOT NULL,
  monthCardCharge INT NOT NULL,
  seasonCardCharge INT NOT NULL,
  halfYearCardCharge INT NOT NULL,
  yearCardCharge INT NOT NULL,
  bookCharge INT NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS numberplatemapping (
  mappedString VARCHAR(10) NOT NULL PRIMARY KEY,
  NumberPlateHeader VARCHAR(10) NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS parkingspace (
  parkingSpaceID INT NOT NULL PRIMARY KEY,
  parkingSpaceX INT,
  parkingSpaceY INT,
  parkingSpaceZ INT,
  parkingSpaceState INT
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS vehicle (
  numberPlate VARCHAR(20) NOT NULL PRIMARY KEY,
  vehicleTypeID INT,
  vehiclepParkState INT,
  parkingRecordsID INT,
  parkingSpaceID INT,
  orderRecordsID INT,
  monthCardType INT UNSIGNED DEFAULT 0,
  monthCardTime VARCHAR(20)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS user (
  userID INT NOT NULL PRIMARY KEY
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS usercarrelation (
  userID INT NOT NULL,
  numberPlate VARCHAR(20) NOT NULL,
  PRIMARY KEY (userID, numberPlate)
) DEFAULT CHARSET=utf8mb4;

-- 计费策略1：按时计费，首段1小时5元，之后每小时2元，上限50元
INSERT IGNORE INTO paymentScheme VALUES (1, 1, 0, 1, 5, 1, 2, 50, 10, 20, '08:00:00', '20:00:00', 1, 300, 800, 1500, 2800, 5);
