-- Stand-in for the hosting panel's database (version 10.1): the tables and columns the agent's
-- SQL reads, with sample data. Loading it again starts from scratch.
DROP DATABASE IF EXISTS psa;
CREATE DATABASE psa CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'psa'@'localhost' IDENTIFIED BY 'psa';
CREATE USER IF NOT EXISTS 'psa'@'127.0.0.1' IDENTIFIED BY 'psa';
GRANT ALL ON psa.* TO 'psa'@'localhost';
GRANT ALL ON psa.* TO 'psa'@'127.0.0.1';
USE psa;

CREATE TABLE misc (param VARCHAR(64) PRIMARY KEY, val VARCHAR(255));
CREATE TABLE clients (id INT PRIMARY KEY, login VARCHAR(64) UNIQUE, type ENUM('admin','reseller','client'),
  owner_id INT, pool_id INT);
CREATE TABLE cl_param (cl_id INT, param VARCHAR(64), val VARCHAR(255));
CREATE TABLE IP_Addresses (id INT PRIMARY KEY, ip_address VARCHAR(64));
CREATE TABLE ip_pool (id INT, ip_address_id INT, type ENUM('shared','exclusive'), PRIMARY KEY (id, ip_address_id));
CREATE TABLE domains (id INT PRIMARY KEY, name VARCHAR(255) UNIQUE, cl_id INT, webspace_id INT DEFAULT 0);
CREATE TABLE DomainIps (dom_id INT, ip_address_id INT);
CREATE TABLE hosting (dom_id INT PRIMARY KEY, www_root VARCHAR(255), maintenance_mode ENUM('false','true'));
CREATE TABLE subdomains (id INT PRIMARY KEY, dom_id INT, name VARCHAR(255), maintenance_mode ENUM('false','true'));
CREATE TABLE Templates (id INT PRIMARY KEY, owner_id INT, name VARCHAR(255), type VARCHAR(32));
CREATE TABLE TmplData (tmpl_id INT, element VARCHAR(64), value VARCHAR(255));
CREATE TABLE custom_buttons (id INT PRIMARY KEY, level_id INT, text VARCHAR(255), url VARCHAR(255),
  plan_item_name VARCHAR(255));
CREATE TABLE PlanItems (id INT PRIMARY KEY, name VARCHAR(255), classname VARCHAR(64), uuid VARCHAR(64),
  isVisible ENUM('0','1'), applicableToSubscription ENUM('0','1'), applicableToEmail ENUM('0','1'),
  applicableToSite ENUM('0','1'));
CREATE TABLE PlanItemProperties (plan_item_id INT, name VARCHAR(64), value VARCHAR(255));
CREATE TABLE Subscriptions (id INT PRIMARY KEY, object_id INT, object_type ENUM('domain','client'),
  custom ENUM('false','true'), locked ENUM('false','true'));
CREATE TABLE SubscriptionProperties (subscription_id INT, name VARCHAR(64), value VARCHAR(255));
CREATE TABLE smb_apsBundleFilters (id INT PRIMARY KEY, type VARCHAR(32));
CREATE TABLE smb_apsBundleFilterItems (filterId INT, propertyName VARCHAR(64), propertyValue VARCHAR(255));

INSERT INTO misc VALUES ('version', '10.1');
INSERT INTO clients VALUES (1, 'admin', 'admin', 0, 1), (2, 'reseller1', 'reseller', 1, 2),
  (3, 'client1', 'client', 2, 3), (4, 'client2', 'client', 1, 4), (5, 'reseller2', 'reseller', 1, 5);
INSERT INTO cl_param VALUES (3, 'aps_bundle_filter_id', '1'), (4, 'locale', 'en-US');
INSERT INTO IP_Addresses VALUES (1, '192.0.2.1'), (2, '192.0.2.2'), (3, '192.0.2.3'), (4, '192.0.2.4');
INSERT INTO ip_pool VALUES (1, 1, 'shared'), (1, 2, 'shared'), (2, 1, 'shared'), (2, 3, 'exclusive'),
  (3, 1, 'shared'), (4, 1, 'shared'), (4, 4, 'exclusive'), (5, 1, 'shared');
INSERT INTO domains VALUES (1, 'reseller1.example', 2, 0), (2, 'client1.example', 3, 0),
  (3, 'shop.client1.example', 3, 2), (4, 'admin.example', 1, 0), (5, 'client2.example', 4, 0);
INSERT INTO DomainIps VALUES (1, 3), (2, 1), (3, 1), (4, 2), (5, 4), (5, 1);
INSERT INTO hosting VALUES (1, '/httpdocs', 'false'), (2, '/httpdocs', 'true'), (3, '/shop', 'true'),
  (4, '/httpdocs', 'false'), (5, '/httpdocs', 'false');
INSERT INTO subdomains VALUES (1, 2, 'blog', 'true'), (2, 1, 'news', 'false');
INSERT INTO Templates VALUES (1, 1, 'Default Domain', 'domainTemplate'), (2, 1, 'Default Reseller', 'resellerTemplate'),
  (3, 2, 'Reseller Domain', 'domainTemplate');
INSERT INTO TmplData VALUES (1, 'disk_space', '1000'), (1, 'custom_stats', 'true'), (1, 'aps_bundle_filter_id', '1'),
  (1, 'business_operations_svc', 'true'), (2, 'max_dom', '10'), (2, 'backup_plus', 'true'),
  (2, 'business_operations_svc', 'true'), (3, 'disk_space', '500');
INSERT INTO custom_buttons VALUES (1, 1, 'Stats', 'http://stats.example/', 'custom_stats'),
  (2, 3, 'Help', 'http://help.example/', NULL);
INSERT INTO PlanItems VALUES (1, 'custom_stats', 'custom', 'a1b2c3d4-0001', '1', '1', '0', '1'),
  (2, 'backup_plus', 'hosting', 'a1b2c3d4-0002', '0', '1', '1', '0'),
  (3, 'custom_noicon', 'custom', 'a1b2c3d4-0003', '1', '0', '0', '1');
INSERT INTO PlanItemProperties VALUES (1, 'file', 'stats.png'), (1, 'url', 'http://stats.example/'),
  (2, 'description', 'Extra backups'), (3, 'file', 'missing.png');
INSERT INTO Subscriptions VALUES (1, 1, 'domain', 'false', 'false'), (2, 2, 'domain', 'false', 'true'),
  (3, 2, 'domain', 'true', 'false'), (4, 2, 'client', 'false', 'false'), (5, 4, 'domain', 'false', 'false'),
  (6, 5, 'domain', 'false', 'false');
INSERT INTO SubscriptionProperties VALUES (1, 'custom_stats', 'true'), (1, 'aps_bundle_filter_id', '2'),
  (2, 'backup_plus', 'false'), (4, 'aps_bundle_filter_id', '3');
INSERT INTO smb_apsBundleFilters VALUES (1, 'white'), (2, 'black'), (3, 'white');
INSERT INTO smb_apsBundleFilterItems VALUES (1, 'name', 'WordPress'), (1, 'name', 'Joomla'),
  (2, 'category', 'Games'), (3, 'name', 'Drupal');
