-- The tables of a guide database (Guide.sqlite, all.sqlite), as the app's models read them; build.sh
-- runs this before each guide<id>.sql and all.sql.
CREATE TABLE Guide (Id INTEGER PRIMARY KEY NOT NULL, Title TEXT, Description TEXT, AudioMediaIds TEXT,
  AppleProductID TEXT, GuideSchemaVersion INTEGER, Free INTEGER DEFAULT 0, PreviewStories TEXT,
  DefaultTour INTEGER DEFAULT 0, DefaultTours TEXT, Planner TEXT, Notice TEXT);
CREATE TABLE Locations (Id INTEGER PRIMARY KEY NOT NULL, Title TEXT, Description TEXT, Latitude FLOAT,
  Longitude FLOAT, Stopped TEXT, DirectionIds TEXT, GuideId INTEGER DEFAULT 0);
CREATE TABLE Bonus (Id INTEGER PRIMARY KEY NOT NULL, Title TEXT, Description TEXT, Latitude FLOAT,
  Longitude FLOAT, Stopped TEXT, DirectionIds TEXT, Hidden TEXT, GuideId INTEGER DEFAULT 0);
CREATE TABLE Directions (Id INTEGER PRIMARY KEY NOT NULL, Title TEXT, Description TEXT, StartAngle INTEGER,
  EndAngle INTEGER, Geofence FLOAT, AudioMediaIds TEXT, Free TEXT, BonusId INTEGER DEFAULT 0);
CREATE TABLE Media (Id INTEGER PRIMARY KEY NOT NULL, Title TEXT, Description TEXT, Type TEXT, FileName TEXT,
  Plays TEXT, NewPlays TEXT, Related TEXT, BonusId INTEGER DEFAULT 0);
CREATE TABLE Related (Id INTEGER, RelatedMedia TEXT);
CREATE TABLE Tour (Id INTEGER PRIMARY KEY NOT NULL, Title TEXT, Description TEXT, TourLocationIds TEXT,
  SortOrder INTEGER, Marker TEXT);
CREATE TABLE TourLocations (Id INTEGER PRIMARY KEY NOT NULL, Title TEXT, Description TEXT, Latitude FLOAT,
  Longitude FLOAT, SortOrder INTEGER, Marker TEXT);
