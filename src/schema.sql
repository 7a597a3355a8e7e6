CREATE DATABASE IF NOT EXISTS dalsaraproductlines DEFAULT CHARACTER SET utf8mb4;
USE dalsaraproductlines;

CREATE TABLE IF NOT EXISTS usermanagement (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    username VARCHAR(64) NOT NULL,
    password VARCHAR(64) NOT NULL,
    userrights VARCHAR(64) NOT NULL,
    realname VARCHAR(64) NOT NULL,
    phone VARCHAR(64) NOT NULL
);
-- Id 1 is the default administrator (UserManagement/deleteUser keeps it); the account pages need a login.
INSERT IGNORE INTO usermanagement (Id, username, password, userrights, realname, phone) VALUES (1, 'admin', 'admin', 'admin', '默认管理员', '');

CREATE TABLE IF NOT EXISTS productlines (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    productlinename VARCHAR(64) NOT NULL,
    ipaddress VARCHAR(64) NOT NULL,
    portnumber VARCHAR(16) NOT NULL,
    plantname VARCHAR(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS server (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ipaddress VARCHAR(64) NOT NULL,
    portnumber VARCHAR(16) NOT NULL
);

CREATE TABLE IF NOT EXISTS plants (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    plantname VARCHAR(64) NOT NULL
);

-- Written by the line data collector, another program; Login/CheckAppRunning reads the last Id.
CREATE TABLE IF NOT EXISTS realdata (
    Id INT AUTO_INCREMENT PRIMARY KEY
);
