-- The handheld database's code tables, refreshed from the Iris API at every sync.
CREATE TABLE CodeList_CF (CodeId INT PRIMARY KEY, CodeName NVARCHAR(255));
CREATE TABLE CultPlace_CF (PlaceId INT PRIMARY KEY, PlaceName NVARCHAR(255));
CREATE TABLE Garden_CF (GardenId INT PRIMARY KEY, GardenName NVARCHAR(255));
