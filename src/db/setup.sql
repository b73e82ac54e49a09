-- 准备 MariaDB：中控端的账号、本地库与云端库（云端库在本机上代为提供）
CREATE USER IF NOT EXISTS 'parkmonitor'@'localhost' IDENTIFIED BY 'parkmonitor';
CREATE USER IF NOT EXISTS 'parkmonitor'@'127.0.0.1' IDENTIFIED BY 'parkmonitor';
GRANT ALL PRIVILEGES ON *.* TO 'parkmonitor'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'parkmonitor'@'127.0.0.1';
CREATE DATABASE IF NOT EXISTS parking_local CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS parking_remote CHARACTER SET utf8mb4;
