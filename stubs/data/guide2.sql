-- Sample guide 2 (Guide.sqlite of guides/2/guide.zip): a small free walk in downtown Flagstaff,
-- Arizona (Free 1: no trial, no purchase). Stands in for a real guide database made by the
-- maker's guide editor; same tables as guide1.sql. No bonus locations, tours or test track.
BEGIN;


INSERT INTO Guide VALUES (2, 'Flagstaff Downtown Sampler',
  'A free walk from the old railway depot to the Weatherford Hotel.',
  '1', 'com.welriria.guide2', 1, 1, NULL, 0, NULL, NULL, NULL);

INSERT INTO Locations VALUES
  (1, 'Flagstaff Depot', 'The 1926 railway depot, now the visitor center', 35.1977, -111.6473, '', '1', 2),
  (2, 'Weatherford Hotel', 'A hotel of 1900 on Leroux Street', 35.1990, -111.6480, '', '2', 2),
  (3, 'Mars Hill', 'The road up to Lowell Observatory', 35.2029, -111.6646, '', '3', 2);

INSERT INTO Directions VALUES
  (1, 'Depot', 'Any approach', 0, 360, 100, '2', '', 0),
  (2, 'Leroux Street', 'Walking up from the south', 180, 360, 60, '3,4', '', 0),
  (3, 'Mars Hill Road', 'From downtown', 45, 135, 120, '5', '', 0);

INSERT INTO Media VALUES
  (1, 'Welcome to Flagstaff', 'Guide introduction', 'audio', 'flagstaff_intro.mp3', '-1', '', '', 0),
  (2, 'The depot', 'Trains on Route 66', 'audio', 'depot.mp3', '-1', '', '', 0),
  (3, 'The Weatherford', 'A frontier hotel', 'audio', 'weatherford.mp3', '-1', '', '1', 0),
  (4, 'The Weatherford again', 'Its ballroom', 'audio', 'weatherford_more.mp3', '2', '2', '1', 0),
  (5, 'Mars Hill', 'Where Pluto was found', 'audio', 'mars_hill.aac', '-1', '', '', 0);

INSERT INTO Related VALUES (1, '3,4');

COMMIT;
