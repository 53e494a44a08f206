-- The user directory's tables for MariaDB: names as the classes' TableMappings, columns as their DataMappings.
-- Char columns hold 'Y'/'N'; UserAction.Type holds the number of UserAction.ActionType.

CREATE TABLE IF NOT EXISTS `Product` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255),
  `LogoURL` VARCHAR(1024),
  `Code` VARCHAR(100),
  `Version` VARCHAR(50),
  `Created` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `Updated` DATETIME,
  `LoginURL` VARCHAR(1024),
  `ActivationURL` VARCHAR(1024),
  `PasswordResetURL` VARCHAR(1024),
  `Archived` CHAR(1) NOT NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS `User` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Username` VARCHAR(255),
  `Email` VARCHAR(255),
  `Password` VARCHAR(255),
  `FirstName` VARCHAR(255),
  `LastName` VARCHAR(255),
  `Identifier` VARCHAR(36),
  `LinkToken` VARCHAR(36),
  `Activated` CHAR(1),
  `AwaitingPasswordReset` CHAR(1),
  `Archived` CHAR(1)
);

CREATE TABLE IF NOT EXISTS `UserMetaData` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `UserId` INT,
  `Created` DATETIME,
  `Updated` DATETIME,
  `Archived` CHAR(1)
);

CREATE TABLE IF NOT EXISTS `UserProductCreationLink` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `UserMetaDataId` INT,
  `ProductId` INT
);

CREATE TABLE IF NOT EXISTS `UserLicense` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `UserId` INT,
  `ProductId` INT,
  `Created` DATETIME,
  `Updated` DATETIME,
  `ValidFrom` DATETIME,
  `ValidTo` DATETIME,
  `Archived` CHAR(1)
);

CREATE TABLE IF NOT EXISTS `UserAction` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `UserId` INT,
  `RequesterIP` VARCHAR(45),
  `Date` DATETIME,
  `ProductId` INT,
  `Type` INT,
  `Result` VARCHAR(1024)
);

CREATE TABLE IF NOT EXISTS `Message` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `UserId` INT,
  `ProductId` INT,
  `Subject` VARCHAR(255),
  `Body` MEDIUMTEXT,
  `DateCreated` DATETIME,
  `DateSent` DATETIME,
  `SendAttempts` INT NOT NULL DEFAULT 0,
  `Status` TEXT,
  `Archived` CHAR(1)
);

CREATE TABLE IF NOT EXISTS `Customer` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255),
  `Created` DATETIME,
  `Archived` CHAR(1)
);

CREATE TABLE IF NOT EXISTS `CustomerUserLink` (
  `Id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `UserId` INT,
  `SiteId` INT
);
