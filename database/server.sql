-- The server database: configuration, users, the tables the portal publishes to the handhelds
-- (named *_CF) and the inbox that receives the handhelds' uploads as baskets.
CREATE TABLE SysConfig (SysKey VARCHAR(50) PRIMARY KEY, SysValue VARCHAR(255));
INSERT INTO SysConfig (SysKey, SysValue) VALUES ('SYNCVERSION', '3.4.0');

CREATE TABLE UserCred (UserName VARCHAR(50) PRIMARY KEY, Password VARCHAR(100));

CREATE TABLE CodeList_CF (CodeId INT PRIMARY KEY, CodeName VARCHAR(255));
CREATE TABLE CultPlace_CF (PlaceId INT PRIMARY KEY, PlaceName VARCHAR(255));
CREATE TABLE Garden_CF (GardenId INT PRIMARY KEY, GardenName VARCHAR(255));
CREATE TABLE Plant_CF (PlantId INT PRIMARY KEY, CollectionId INT, GardenId INT, PlaceId INT,
    PlantName VARCHAR(255), Photo IMAGE, Changed BIT);

CREATE TABLE Basket (BasketId INT PRIMARY KEY, CollectionId INT, Handled BIT, Created DATETIME);
CREATE TABLE InboxPlant (BasketId INT, PlantId INT, CollectionId INT, GardenId INT, PlaceId INT,
    PlantName VARCHAR(255), Photo IMAGE, Changed BIT);
