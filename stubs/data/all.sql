-- The all-guides set (all.sqlite of guides/all/all.zip, guide id 0): locations of every guide,
-- each with its GuideId, shown on a guide's map as neighbour markers with a short teaser.
-- Stands in for the maker's all-guides database. Same tables as guide1.sql; the Guide row
-- has no PreviewStories (the app does not read Bonus for all.sqlite).
BEGIN;


INSERT INTO Guide VALUES (0, 'All Guides', 'Locations of every WelriRia guide', '', '', 1, 0, NULL, 0, NULL, NULL, NULL);

-- Guide 3 (Verde Valley) and guide 5 lie next to guide 1's area; 105 and 106 are guide 1's and
-- guide 2's own locations, which their own maps already show.
INSERT INTO Locations VALUES
  (101, 'Jerome', 'A copper town on Cleopatra Hill (Verde Valley Back Roads)', 34.7489, -112.1138, '', '101', 3),
  (102, 'Old Town Cottonwood', 'Main Street of Cottonwood (Verde Valley Back Roads)', 34.7393, -112.0099, '', '102', 3),
  (103, 'Montezuma Castle', 'Cliff dwellings above Beaver Creek (Verde Valley Back Roads)', 34.6116, -111.8350, '', '103', 3),
  (104, 'Slide Rock', 'A natural water slide in Oak Creek Canyon', 34.9438, -111.7527, '', '104', 5),
  (105, 'Uptown Sedona', 'Sedona Red Rock Drive', 34.8717, -111.7607, '', '105', 1),
  (106, 'Flagstaff Depot', 'Flagstaff Downtown Sampler', 35.1977, -111.6473, '', '106', 2);

INSERT INTO Directions VALUES
  (101, 'Jerome', 'Any approach', 0, 360, 150, '101', '', 0),
  (102, 'Cottonwood', 'Any approach', 0, 360, 120, '102', '', 0),
  (103, 'Montezuma Castle', 'From the interstate', 180, 360, 150, '103', '', 0),
  (104, 'Slide Rock', 'Any approach', 0, 360, 100, '104', '', 0),
  (105, 'Uptown Sedona', 'Any approach', 0, 360, 150, '105', '', 0),
  (106, 'Flagstaff Depot', 'Any approach', 0, 360, 100, '106', '', 0);

INSERT INTO Media VALUES
  (101, 'Jerome teaser', 'In the Verde Valley guide', 'audio', 'all_jerome.mp3', '1', '$1', '', 0),
  (102, 'Cottonwood teaser', 'In the Verde Valley guide', 'audio', 'all_cottonwood.mp3', '1', '$1', '', 0),
  (103, 'Montezuma Castle teaser', 'In the Verde Valley guide', 'audio', 'all_montezuma.mp3', '-1', '', '', 0),
  (104, 'Slide Rock teaser', 'In the Oak Creek guide', 'audio', 'all_slide_rock.mp3', '-1', '', '', 0),
  (105, 'Sedona teaser', 'In the Sedona guide', 'audio', 'all_sedona.mp3', '1', '$1', '', 0),
  (106, 'Flagstaff teaser', 'In the Flagstaff guide', 'audio', 'all_flagstaff.mp3', '1', '$1', '', 0);

COMMIT;
