-- The demo database for the example page, in MariaDB (reached through the SQL Server replacement).
CREATE DATABASE IF NOT EXISTS bellaren CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'bellaren'@'localhost' IDENTIFIED BY 'demopass';
GRANT ALL PRIVILEGES ON bellaren.* TO 'bellaren'@'localhost';
USE bellaren;

CREATE TABLE Categories (ID INT PRIMARY KEY, Name VARCHAR(50) NOT NULL);
INSERT INTO Categories VALUES (1, 'Hardware'), (2, 'Software'), (3, 'Service');

CREATE TABLE Countries (Name VARCHAR(50) PRIMARY KEY);
INSERT INTO Countries VALUES ('France'), ('Germany');

CREATE TABLE Cities (ID INT AUTO_INCREMENT PRIMARY KEY, Country VARCHAR(50) NOT NULL, Name VARCHAR(50) NOT NULL);
INSERT INTO Cities (Country, Name) VALUES ('France', 'Lyon'), ('France', 'Paris'), ('Germany', 'Berlin'), ('Germany', 'Hamburg');

-- multi-choice lookup: text, value, preset, colour, enabled
CREATE TABLE Tags (Name VARCHAR(50) NOT NULL, Value VARCHAR(50) PRIMARY KEY, Preset BOOLEAN NOT NULL, Color VARCHAR(20), Enabled BOOLEAN NOT NULL);
INSERT INTO Tags VALUES ('Red', 'red', 0, '#c00', 1), ('Green', 'green', 1, 'green', 1), ('Blue', 'blue', 0, NULL, 0);

CREATE TABLE Demo (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  Title VARCHAR(100) NOT NULL,
  Notes VARCHAR(2000),
  Quantity INT,
  Price DECIMAL(10,2),
  Active BOOLEAN,
  DueDate DATETIME,
  StartTime TIME,
  Category INT,
  Tags VARCHAR(200),
  Email VARCHAR(100),
  Country VARCHAR(50),
  City VARCHAR(50),
  CreatedBy VARCHAR(100)
);
INSERT INTO Demo (Title, Notes, Quantity, Price, Active, DueDate, StartTime, Category, Tags, Email, Country, City, CreatedBy) VALUES
  ('First record', 'Some notes\non two lines', 5, 12.50, 1, '2026-03-14 00:00:00', '09:30:00', 2, 'green', 'first@contoso.example', 'France', 'Paris', 'contoso\\admin'),
  ('Second record', NULL, 7, 3.25, 0, '2026-06-01 00:00:00', '14:00:00', 1, 'red', 'second@contoso.example', 'Germany', 'Berlin', 'contoso\\admin'),
  ('Third record', 'Spare row', 1, 1.00, 0, NULL, NULL, 3, NULL, NULL, 'France', 'Lyon', 'contoso\\admin');

DELIMITER //
-- the storedprocedure option: saves the title; a title starting with retry, redirect or ok answers 1, 2 or 3
CREATE PROCEDURE SaveDemo(IN id INT, IN title VARCHAR(100), OUT rc INT, OUT msg VARCHAR(255), OUT redir VARCHAR(255))
BEGIN
  UPDATE Demo SET Demo.Title = title WHERE Demo.ID = id;
  SET rc = CASE WHEN title LIKE 'retry%' THEN 1 WHEN title LIKE 'redirect%' THEN 2 WHEN title LIKE 'ok%' THEN 3 ELSE 0 END;
  SET msg = CONCAT('Saved record ', id, ': ', title);
  SET redir = CONCAT('?ID=', id);
END //
-- a $ lookup: the categories from a given ID on
CREATE PROCEDURE CategoryList(IN minId INT)
BEGIN
  SELECT Name, ID FROM Categories WHERE ID >= minId ORDER BY ID;
END //
DELIMITER ;
