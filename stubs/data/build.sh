#!/usr/bin/env bash
# Builds the files of the guide CDN and of the on-site guide server (both served by
# stubs/Services, GuideFiles.cs) from the text in this folder into out/ (ignored by git):
#   out/guides/<id>/guide.zip    Guide.sqlite (from guide<id>.sql), cover.jpg, guide_main.png
#   out/guides/<id>/audio.zip    one audio file per Media.FileName
#   out/guides/<id>/map.zip      map.mbtiles (from map<id>.sql), only where map<id>.sql exists
#   out/guides/all/all.zip       all.sqlite (from all.sql) and its audio
#   out/images/<guideId>/        cover.jpg, detail.jpg, guide_find.jpg, guide_find_header.jpg
#                                for every guide of catalogue.json
#   out/index.html, out/welriria.php   the pages the app probes the on-site server with
# Audio is WAV data whatever the name's extension (8 kHz, 8-bit mono, a 440 Hz tone of
# 1 + Media.Id % 3 seconds); art is a blank placeholder (8x8 grey JPEG, 8x8 white PNG).
# Needs bash and python3 only; rebuilds the whole folder on each run (well under a second).
set -euo pipefail
cd "$(dirname "$0")"

python3 - <<'PY'
import glob, io, json, math, os, re, shutil, sqlite3, struct, wave, zipfile, zlib

OUT, TMP = "out", "out.tmp"
shutil.rmtree(TMP, ignore_errors=True)
os.makedirs(TMP)


def png(w=8, h=8):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + b"\xff" * 3 * w for _ in range(h))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def jpeg():
    # Baseline JPEG, one 8x8 block whose coefficients are all 0 (mid grey): each Huffman table
    # has one 1-bit code, for DC size 0 and for AC end-of-block, so the scan is the bits 00.
    def seg(marker, data):
        return bytes([0xFF, marker]) + struct.pack(">H", len(data) + 2) + data
    one_code = bytes([1] + [0] * 15 + [0])
    return (b"\xff\xd8" + seg(0xE0, b"JFIF\0\1\1\0\0\1\0\1\0\0") + seg(0xDB, b"\0" + b"\1" * 64)
            + seg(0xC0, b"\x08\0\x08\0\x08\x01\x01\x11\0")
            + seg(0xC4, b"\x00" + one_code) + seg(0xC4, b"\x10" + one_code)
            + seg(0xDA, b"\x01\x01\x00\x00\x3f\x00") + b"\x3f\xff\xd9")


def wav(seconds):
    buf = io.BytesIO()
    with wave.open(buf, "wb") as w:
        w.setnchannels(1)
        w.setsampwidth(1)
        w.setframerate(8000)
        w.writeframes(bytes(128 + int(40 * math.sin(2 * math.pi * 440 * i / 8000)) for i in range(8000 * seconds)))
    return buf.getvalue()


def write_zip(path, files):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with zipfile.ZipFile(path, "w") as z:
        for name, data in files.items():
            info = zipfile.ZipInfo(name, date_time=(2019, 8, 17, 10, 0, 0))
            info.compress_type = zipfile.ZIP_DEFLATED
            info.external_attr = 0o644 << 16
            z.writestr(info, data)


def database(sql_file, fill=None, schema="schema.sql"):
    """Runs schema and sql_file into a new SQLite file; returns its bytes and Media's (FileName, seconds)."""
    path = os.path.join(TMP, "build.sqlite")
    con = sqlite3.connect(path)
    for script in [schema, sql_file] if schema else [sql_file]:
        con.executescript(open(script, encoding="utf-8").read())
    if fill:
        fill(con)
    has_media = con.execute("SELECT 1 FROM sqlite_master WHERE name='Media'").fetchone()
    audio = con.execute("SELECT FileName, 1 + Id % 3 FROM Media WHERE FileName <> ''").fetchall() if has_media else []
    con.commit()
    con.close()
    data = open(path, "rb").read()
    os.remove(path)
    return data, {name: wav(seconds) for name, seconds in audio}


def map_tiles(con):
    meta = dict(con.execute("SELECT name, value FROM metadata"))
    west, south, east, north = map(float, meta["bounds"].split(","))
    tile = png()
    for z in range(int(meta["minzoom"]), int(meta["maxzoom"]) + 1):
        n = 2 ** z
        col = lambda lon: int((lon + 180) / 360 * n)
        row = lambda lat: int((1 - math.asinh(math.tan(math.radians(lat))) / math.pi) / 2 * n)
        for x in range(col(west), col(east) + 1):
            for y in range(row(north), row(south) + 1):
                con.execute("INSERT INTO tiles VALUES (?, ?, ?, ?)", (z, x, n - 1 - y, tile))


built = []
for sql in sorted(glob.glob("guide*.sql")):
    guide_id = re.fullmatch(r"guide(\d+)\.sql", sql).group(1)
    db, audio = database(sql)
    folder = os.path.join(TMP, "guides", guide_id)
    write_zip(os.path.join(folder, "guide.zip"), {"Guide.sqlite": db, "cover.jpg": jpeg(), "guide_main.png": png()})
    write_zip(os.path.join(folder, "audio.zip"), audio)
    if os.path.exists(f"map{guide_id}.sql"):
        mbtiles, _ = database(f"map{guide_id}.sql", map_tiles, schema=None)
        write_zip(os.path.join(folder, "map.zip"), {"map.mbtiles": mbtiles})
    built.append(guide_id)

db, audio = database("all.sql")
write_zip(os.path.join(TMP, "guides", "all", "all.zip"), {"all.sqlite": db, **audio})
built.append("all")

catalogue = json.load(open("catalogue.json", encoding="utf-8"))
for guide in catalogue["guides"]:
    folder = os.path.join(TMP, "images", str(guide["guideId"]))
    os.makedirs(folder)
    for name in ("cover.jpg", "detail.jpg", "guide_find.jpg", "guide_find_header.jpg"):
        open(os.path.join(folder, name), "wb").write(jpeg())

links = "".join(f'<li><a href="guides/{g}/">guides/{g}/</a></li>' for g in built)
open(os.path.join(TMP, "index.html"), "w").write(
    f"<!DOCTYPE html><html><head><title>WelriRia guide server</title></head>"
    f"<body><h1>WelriRia guide server</h1><ul>{links}</ul></body></html>\n")
open(os.path.join(TMP, "welriria.php"), "w").write("WelriRia guide server\n")
open(os.path.join(TMP, ".built"), "w").write(" ".join(built) + "\n")

shutil.rmtree(OUT, ignore_errors=True)
os.rename(TMP, OUT)
print("guide files: stubs/data/out (guides " + ", ".join(built) + "; images "
      + ", ".join(str(g["guideId"]) for g in catalogue["guides"]) + ")")
PY
