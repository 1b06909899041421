-- Sample guide 1 (Guide.sqlite of guides/1/guide.zip): a paid driving tour of Sedona, Arizona.
-- Stands in for a real guide database made by the maker's guide editor. Tables and columns are
-- the ones the app reads (MapView.Data.Repository.Models: Guide, JaLocation, JaBonusLocation,
-- JaDirection, JaMedia, Related, JaTour, JaTourLocation, TestTrack), in sqlite-net's storage:
-- DateTime as ticks, lists as comma-separated ids. Built by build.sh; audio is generated there.
BEGIN;

CREATE TABLE TestTrack (Time BIGINT PRIMARY KEY NOT NULL, Latitude FLOAT, Longitude FLOAT, Altitude FLOAT,
  Speed FLOAT, HorizontalAcc FLOAT, VerticalAcc FLOAT);

-- Intro audio: media 1. Preview stories: directions 2 and 7 (locations), 9 (bonus) and 1 (a location).
-- DefaultTours is a JSON int array (MapActivity deserialises it).
INSERT INTO Guide VALUES (1, 'Sedona Red Rock Drive',
  'Drive from Uptown Sedona past Tlaquepaque and the Chapel of the Holy Cross to Bell Rock.',
  '1', 'com.welriria.guide1', 1, 0, '2,7,9,1', 1, '[1]', 'https://www.welriria.com/planner/sedona', NULL);

-- Location 2 is a stopped location: its story plays only when the car stands still.
INSERT INTO Locations VALUES
  (1, 'Uptown Sedona', 'Shops and galleries on Main Street', 34.8717, -111.7607, '', '1,2', 1),
  (2, 'Tlaquepaque Arts Village', 'Park here and walk the courtyards', 34.8627, -111.7639, 'X', '3', 1),
  (3, 'Chapel of the Holy Cross', 'A chapel built into the red rock', 34.8325, -111.7663, '', '4', 1),
  (4, 'Bell Rock', 'The bell-shaped butte by Highway 179', 34.8003, -111.7628, '', '5,6', 1),
  (5, 'Airport Mesa Overlook', 'Sunset view over the whole valley', 34.8530, -111.7870, '', '7', 1),
  (6, 'Red Rock Crossing', 'Oak Creek below Cathedral Rock', 34.8260, -111.8070, '', '8', 1);

-- Bonus locations; Fay Canyon is hidden (Hidden 'X').
INSERT INTO Bonus VALUES
  (1, 'Sugarloaf Loop', 'A short loop with a view of Uptown', 34.8650, -111.7800, '', '9', '', 1),
  (2, 'Fay Canyon Arch', 'A hidden arch up a side canyon', 34.9010, -111.8660, '', '10', 'X', 1);

-- Angles are the approach sector (0-360, may wrap over north), Geofence in metres.
-- Direction 7 is free of charge (Free 'x'): it plays without using a trial story; it offers bonus 1, as does 3.
INSERT INTO Directions VALUES
  (1, 'Uptown from the south', 'Any approach', 0, 360, 150, '2,3', '', 0),
  (2, 'Uptown from the north', 'Coming down Oak Creek Canyon', 315, 45, 100, '4', '', 0),
  (3, 'Tlaquepaque', 'Parked at the village', 0, 360, 80, '5', '', 1),
  (4, 'Chapel Road', 'Turning off Highway 179', 90, 270, 120, '6,7', '', 0),
  (5, 'Bell Rock from the north', 'Southbound on 179', 300, 60, 150, '8', '', 0),
  (6, 'Bell Rock from the south', 'Northbound from the Village of Oak Creek', 120, 240, 150, '9', '', 0),
  (7, 'Airport Mesa', 'Any approach', 0, 360, 100, '10', 'x', 1),
  (8, 'Red Rock Crossing', 'From the west', 180, 360, 50, '11', '', 0),
  (9, 'Sugarloaf', 'Any approach', 0, 360, 60, '12', '', 1),
  (10, 'Fay Canyon', 'Any approach', 0, 360, 50, '13', '', 2);

-- NewPlays: '' always, '2' from the second visit on, '$1' on the first visit only.
-- Media 2, 3 and 4 share play counts (Related 1), as do 8 and 9 (Related 2).
INSERT INTO Media VALUES
  (1, 'Welcome to Sedona', 'Guide introduction', 'audio', 'intro.mp3', '-1', '', '', 0),
  (2, 'Uptown, first visit', 'How Uptown began', 'audio', 'uptown_first.mp3', '1', '$1', '1', 0),
  (3, 'Uptown, welcome back', 'More about Uptown', 'audio', 'uptown_again.mp3', '2', '2', '1', 0),
  (4, 'Uptown from the north', 'Leaving the canyon', 'audio', 'uptown_north.mp3', '-1', '', '1', 0),
  (5, 'Tlaquepaque', 'The arts village', 'audio', 'tlaquepaque.aac', '-1', '', '', 0),
  (6, 'Chapel of the Holy Cross', 'The chapel', 'audio', 'chapel.mp3', '-1', '', '', 0),
  (7, 'The chapel''s architect', 'Who built it', 'audio', 'chapel_architect.mp3', '2', '2', '', 0),
  (8, 'Bell Rock from the north', 'The butte ahead', 'audio', 'bellrock_north.mp3', '-1', '', '2', 0),
  (9, 'Bell Rock from the south', 'The butte ahead', 'audio', 'bellrock_south.mp3', '-1', '', '2', 0),
  (10, 'Airport Mesa', 'The overlook', 'audio', 'airport_mesa.aac', '-1', '', '', 0),
  (11, 'Red Rock Crossing', 'The most photographed creek', 'audio', 'red_rock_crossing.mp3', '1', '$1', '', 0),
  (12, 'Sugarloaf', 'Bonus story', 'audio', 'sugarloaf.mp3', '-1', '', '', 1),
  (13, 'Fay Canyon Arch', 'Bonus story', 'audio', 'fay_canyon.mp3', '-1', '', '', 2);

INSERT INTO Related VALUES (1, '2,3,4'), (2, '8,9');

-- Tour 1 marks its stops with the tour's marker; tour 2's stops have their own. Ids need not follow on.
INSERT INTO Tour VALUES
  (1, 'Red Rock Highlights', 'Viewpoints and short hikes', '1,2,3,14', 1, 'gold'),
  (2, 'Eat and Stay', 'Food, shops and camping', '5,6,7', 2, NULL);

INSERT INTO TourLocations VALUES
  (1, 'Airport Mesa Viewpoint', 'Best at sunset', 34.8531, -111.7881, 1, NULL),
  (2, 'Bell Rock Pathway', 'Easy walk around the butte', 34.7989, -111.7617, 2, 'hike'),
  (3, 'Cathedral Rock Trail', 'Steep, short climb', 34.8206, -111.7930, 3, 'hike'),
  (14, 'Devil''s Bridge Trail', 'The largest arch in the area', 34.9027, -111.8138, 4, NULL),
  (5, 'Uptown Cafe', 'Breakfast on Main Street', 34.8712, -111.7611, 1, 'food'),
  (6, 'Oak Creek Canyon Camp', 'Tent sites by the creek', 34.9203, -111.7311, 2, 'camp'),
  (7, 'Tlaquepaque Courtyard', 'Shops and galleries', 34.8625, -111.7645, 3, 'town');

-- A recorded drive south through Uptown, a 30 s stop at Tlaquepaque, on towards the chapel:
-- one fix every 10 s from 2019-08-17 10:00:00 (ticks), speed in m/s, accuracies in metres.
INSERT INTO TestTrack VALUES
(637016328000000000, 34.876000, -111.759000, 1330, 15.0, 5.0, 8.0),
(637016328100000000, 34.874717, -111.759507, 1328, 15.0, 5.0, 8.0),
(637016328200000000, 34.873434, -111.760015, 1326, 15.0, 5.0, 8.0),
(637016328300000000, 34.872150, -111.760522, 1324, 15.0, 5.0, 8.0),
(637016328400000000, 34.870858, -111.760991, 1322, 15.0, 5.0, 8.0),
(637016328500000000, 34.869560, -111.761441, 1320, 15.0, 5.0, 8.0),
(637016328600000000, 34.868263, -111.761890, 1318, 15.0, 5.0, 8.0),
(637016328700000000, 34.866965, -111.762339, 1316, 15.0, 5.0, 8.0),
(637016328800000000, 34.865671, -111.762805, 1314, 15.0, 5.0, 8.0),
(637016328900000000, 34.864380, -111.763281, 1312, 15.0, 5.0, 8.0),
(637016329000000000, 34.863089, -111.763757, 1310, 15.0, 5.0, 8.0),
(637016329100000000, 34.862700, -111.763900, 1308, 0.0, 5.0, 8.0),
(637016329200000000, 34.862700, -111.763900, 1306, 0.0, 5.0, 8.0),
(637016329300000000, 34.862700, -111.763900, 1304, 0.0, 5.0, 8.0),
(637016329400000000, 34.861769, -111.764081, 1302, 15.0, 5.0, 8.0),
(637016329500000000, 34.860437, -111.764339, 1300, 15.0, 5.0, 8.0),
(637016329600000000, 34.859105, -111.764598, 1298, 15.0, 5.0, 8.0),
(637016329700000000, 34.857772, -111.764856, 1296, 15.0, 5.0, 8.0),
(637016329800000000, 34.856440, -111.765115, 1294, 15.0, 5.0, 8.0),
(637016329900000000, 34.855100, -111.765290, 1292, 15.0, 5.0, 8.0),
(637016330000000000, 34.853755, -111.765424, 1290, 15.0, 5.0, 8.0),
(637016330100000000, 34.852411, -111.765559, 1288, 15.0, 5.0, 8.0),
(637016330200000000, 34.851066, -111.765693, 1286, 15.0, 5.0, 8.0),
(637016330300000000, 34.849722, -111.765828, 1284, 15.0, 5.0, 8.0),
(637016330400000000, 34.848377, -111.765962, 1282, 15.0, 5.0, 8.0),
(637016330500000000, 34.847035, -111.765879, 1280, 15.0, 5.0, 8.0),
(637016330600000000, 34.845693, -111.765712, 1278, 15.0, 5.0, 8.0),
(637016330700000000, 34.844351, -111.765544, 1276, 15.0, 5.0, 8.0),
(637016330800000000, 34.843009, -111.765376, 1274, 15.0, 5.0, 8.0),
(637016330900000000, 34.841667, -111.765208, 1272, 15.0, 5.0, 8.0),
(637016331000000000, 34.840325, -111.765041, 1270, 15.0, 5.0, 8.0),
(637016331100000000, 34.838980, -111.765085, 1268, 15.0, 5.0, 8.0),
(637016331200000000, 34.837634, -111.765197, 1266, 15.0, 5.0, 8.0),
(637016331300000000, 34.836288, -111.765309, 1264, 15.0, 5.0, 8.0),
(637016331400000000, 34.834943, -111.765421, 1262, 15.0, 5.0, 8.0);

COMMIT;
