-- Stand-in for the target CMS database (5.2): the tables the site pages and the stand-in library read and write, on SQLite.
CREATE TABLE tblLanguageBranch (pkID int PRIMARY KEY, LanguageID nvarchar(17) NOT NULL);
CREATE TABLE tblPageType (pkID int PRIMARY KEY, Name nvarchar(50) NOT NULL, FileName nvarchar(255));
CREATE TABLE tblPageDefinitionType (pkID int PRIMARY KEY, Name nvarchar(50) NOT NULL);
CREATE TABLE tblPageDefinition (pkID int PRIMARY KEY, fkPageTypeID int NULL, fkPageDefinitionTypeID int NOT NULL, Name nvarchar(100) NOT NULL);
CREATE TABLE tblPage (pkID int PRIMARY KEY, fkPageTypeID int NOT NULL, fkParentID int NULL, fkMasterLanguageBranchID int NOT NULL, PageGUID nvarchar(36) NULL);
CREATE TABLE tblPageLanguage (fkPageID int NOT NULL, fkLanguageBranchID int NOT NULL, Name nvarchar(255), LinkURL nvarchar(255), URLSegment nvarchar(255), PublishedVersion int, PRIMARY KEY (fkPageID, fkLanguageBranchID));
CREATE TABLE tblWorkPage (pkID int PRIMARY KEY, fkPageID int NOT NULL, fkLanguageBranchID int NOT NULL, Name nvarchar(255), LinkURL nvarchar(255), URLSegment nvarchar(255));
CREATE TABLE tblProperty (fkPageDefinitionID int NOT NULL, fkPageID int NOT NULL, fkLanguageBranchID int NOT NULL, String nvarchar(450), LongString ntext);
CREATE TABLE tblWorkProperty (fkWorkPageID int NOT NULL, fkPageDefinitionID int NOT NULL, String nvarchar(450), LongString ntext);
CREATE TABLE tblPageSoftlink (pkID int PRIMARY KEY, LinkURL nvarchar(255));
CREATE TABLE tblUnifiedPath (pkID int PRIMARY KEY, Path nvarchar(4000) NOT NULL);
CREATE TABLE tblUnifiedPathProperty (fkUnifiedPathID int NOT NULL, KeyName nvarchar(255) NOT NULL, StringValue nvarchar(2000));
-- What every site has: its languages, the property types, the root page and the wastebasket (web.config's pageRootId and pageWastebasketId).
INSERT INTO tblLanguageBranch VALUES (1, 'en'), (2, 'sv');
INSERT INTO tblPageDefinitionType VALUES (1, 'String'), (2, 'LongString'), (3, 'XhtmlString'), (4, 'Url');
INSERT INTO tblPageType VALUES (1, 'SysRoot', '/admin/workspace.aspx'), (2, 'SysRecycleBin', '/admin/WastebasketPage.aspx');
INSERT INTO tblPage VALUES (1, 1, NULL, 1, NULL), (2, 2, 1, 1, NULL);
INSERT INTO tblPageLanguage VALUES (1, 1, 'Root', '/admin/workspace.aspx', 'root', NULL), (2, 1, 'Recycle Bin', '/admin/WastebasketPage.aspx', 'recycle-bin', NULL);
