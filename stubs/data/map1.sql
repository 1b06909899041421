-- The offline map of guide 1 (map.mbtiles of guides/1/map.zip): an MBTiles 1.3 database
-- (metadata + tiles). Stands in for the maker's rendered Mapbox tiles: build.sh fills the tiles
-- table with a blank placeholder PNG for every tile inside bounds, minzoom..maxzoom.
BEGIN;
CREATE TABLE metadata (name TEXT, value TEXT);
CREATE TABLE tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB);
CREATE UNIQUE INDEX tile_index ON tiles (zoom_level, tile_column, tile_row);
INSERT INTO metadata VALUES
  ('name', 'Sedona Red Rock Drive'),
  ('format', 'png'),
  ('type', 'baselayer'),
  ('version', '1'),
  ('description', 'Offline map of guide 1'),
  ('bounds', '-111.82,34.79,-111.75,34.88'),
  ('center', '-111.7607,34.8717,12'),
  ('minzoom', '10'),
  ('maxzoom', '13');
COMMIT;
