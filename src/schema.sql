-- Lane database for SyncDataloggerTime: the table that Program.Main polls, and the two procedures
-- that GetQuery.InsertInfo and GetQuery.InsertInfoEx call, each with the table it writes.
-- Load it as the server's root user: mysql < src/schema.sql
CREATE DATABASE IF NOT EXISTS ETC_MTC_LANE;
CREATE USER IF NOT EXISTS 'lane'@'localhost' IDENTIFIED BY 'lane';
CREATE USER IF NOT EXISTS 'lane'@'127.0.0.1' IDENTIFIED BY 'lane';
GRANT ALL PRIVILEGES ON ETC_MTC_LANE.* TO 'lane'@'localhost';
GRANT ALL PRIVILEGES ON ETC_MTC_LANE.* TO 'lane'@'127.0.0.1';
USE ETC_MTC_LANE;

CREATE TABLE IF NOT EXISTS tc_transaction (
  AUTO_ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TRANS_VEH_NUMBER VARCHAR(20),
  TRANS_MIX_IMG_LINK VARCHAR(500),
  TRANS_BEGIN DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS ptpg_transaction (
  id VARCHAR(50),
  plate VARCHAR(20),
  recPlate VARCHAR(20),
  starttime VARCHAR(30),
  laneid INT,
  vehType INT
);

CREATE TABLE IF NOT EXISTS detect_info (
  Plate VARCHAR(20),
  ImgUrl VARCHAR(500),
  PlateUrl VARCHAR(500),
  Predict DOUBLE,
  Xmin DOUBLE,
  Xmax DOUBLE,
  Ymin DOUBLE,
  Ymax DOUBLE,
  DetectTime INT
);

DELIMITER //
CREATE OR REPLACE PROCEDURE proc_add_ptpg_transaction(IN p_id VARCHAR(50), IN p_plate VARCHAR(20),
  IN p_recPlate VARCHAR(20), IN p_starttime VARCHAR(30), IN p_laneid INT, IN p_vehType INT)
BEGIN
  INSERT INTO ptpg_transaction VALUES (p_id, p_plate, p_recPlate, p_starttime, p_laneid, p_vehType);
END //

CREATE OR REPLACE PROCEDURE proc_add_detect_info(IN p_Plate VARCHAR(20), IN p_ImgUrl VARCHAR(500),
  IN p_PlateUrl VARCHAR(500), IN p_Predict DOUBLE, IN p_Xmin DOUBLE, IN p_Xmax DOUBLE, IN p_Ymin DOUBLE,
  IN p_Ymax DOUBLE, IN p_DetectTime INT)
BEGIN
  INSERT INTO detect_info VALUES (p_Plate, p_ImgUrl, p_PlateUrl, p_Predict, p_Xmin, p_Xmax, p_Ymin, p_Ymax,
    p_DetectTime);
END //
DELIMITER ;
