-- The handheld database's own tables and its inbox table, in the form both SQL Server Compact and SQLite run.
CREATE TABLE SysConfig_CF (SysKey NVARCHAR(50) PRIMARY KEY, SysValue NVARCHAR(255));
CREATE TABLE CollectionBasket_CF (BasketId INT PRIMARY KEY, Handled BIT);
CREATE TABLE Plant_CF (PlantId INT PRIMARY KEY, CollectionId INT, GardenId INT, PlaceId INT,
    PlantName NVARCHAR(255), Photo IMAGE, Changed BIT);
