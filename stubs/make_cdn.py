#!/usr/bin/env python3
"""Builds the stand-in CDN folder (stubs/) that cdn_server.py serves, laid out as the launcher reads it:

  launcher/catalog.json                 env, launcher entry, games, telemetry DSNs
  games/<id>/manifest.json              each game's manifest (GameEntry.manifest)
  games/<id>/logo.png, background.png   its art
  launcher/blobs/<md5>.gz               every file, gzipped; md5 and size are of the plain file

Each game is its plain files from content/<id>/<version>/ plus its exe, the stand-in game
(game/StandinGame.cs, compiled once with Mono's mcs and reused so its md5 stays put).

    python3 stubs/make_cdn.py OUT [--port 8765] [--publish ID=VERSION] [--no-dsn]
                                  [--launcher EXE VERSION] [--launcher-md5 MD5]
"""
import argparse
import gzip
import hashlib
import json
import os
import shutil
import struct
import subprocess
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))


def png(path, w, h, rgb):
    """A plain w×h PNG: a colour that fades to dark towards the bottom."""
    rows = b""
    for y in range(h):
        k = 1.0 - 0.7 * y / max(1, h - 1)
        rows += b"\0" + bytes(int(c * k) for c in rgb) * w
    def chunk(tag, data):
        return struct.pack(">I", len(data)) + tag + data + struct.pack(">I", zlib.crc32(tag + data) & 0xFFFFFFFF)
    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
                + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def blob(out, path):
    """Stores path as launcher/blobs/<md5>.gz; returns (md5, size)."""
    data = open(path, "rb").read()
    md5 = hashlib.md5(data).hexdigest()
    os.makedirs(os.path.join(out, "launcher", "blobs"), exist_ok=True)
    with open(os.path.join(out, "launcher", "blobs", md5 + ".gz"), "wb") as f:
        f.write(gzip.compress(data, mtime=0))
    return md5, len(data)


def standin_exe(out):
    exe = os.path.join(out, "_build", "StandinGame.exe")
    if not os.path.exists(exe):
        os.makedirs(os.path.dirname(exe), exist_ok=True)
        subprocess.check_call(["mcs", "-nologo", "-out:" + exe, os.path.join(HERE, "game", "StandinGame.cs")])
    return exe


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("out")
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--publish", action="append", default=[], help="ID=VERSION: publish that version of content/ID")
    ap.add_argument("--no-dsn", action="store_true", help="a catalog without telemetry DSNs")
    ap.add_argument("--launcher", nargs=2, metavar=("EXE", "VERSION"), help="publish a launcher build")
    ap.add_argument("--launcher-md5", help="announce this md5 for the launcher instead of its own")
    a = ap.parse_args()
    out = os.path.abspath(a.out)
    conf = json.load(open(os.path.join(HERE, "content", "games.json"), encoding="utf-8"))
    versions = dict(p.split("=", 1) for p in a.publish)
    exe_src = standin_exe(out)

    games = []
    for g in conf["games"]:
        gid, version = g["id"], versions.get(g["id"], g["version"])
        src = os.path.join(HERE, "content", gid, version)
        files = []
        for dirpath, _, names in sorted(os.walk(src)):
            for n in sorted(names):
                full = os.path.join(dirpath, n)
                md5, size = blob(out, full)
                files.append({"path": os.path.relpath(full, src).replace(os.sep, "/"), "size": size, "md5": md5})
        md5, size = blob(out, exe_src)
        files.append({"path": g["exe"], "size": size, "md5": md5})
        gdir = os.path.join(out, "games", gid)
        os.makedirs(gdir, exist_ok=True)
        manifest = {"schema": 1, "id": gid, "name": g["name"], "version": version, "exe": g["exe"],
                    "blobBase": "launcher/blobs/", "totalSize": sum(f["size"] for f in files), "files": files}
        json.dump(manifest, open(os.path.join(gdir, "manifest.json"), "w", encoding="utf-8"), ensure_ascii=False, indent=1)
        png(os.path.join(gdir, "logo.png"), 320, 120, g["color"])
        png(os.path.join(gdir, "background.png"), 480, 270, [c // 2 for c in g["color"]])
        games.append({"id": gid, "name": g["name"], "exe": g["exe"], "folder": g["folder"], "dataDir": g["dataDir"],
                      "manifest": "games/%s/manifest.json" % gid, "logo": "games/%s/logo.png" % gid,
                      "background": "games/%s/background.png" % gid})

    catalog = {"env": conf["env"], "games": games}
    if not a.no_dsn:
        catalog["telemetry"] = {"sentryDsn": "http://fensania@localhost:%d/1" % a.port,
                                "bugslyDsn": "http://fensania@localhost:%d/2" % a.port}
    if a.launcher:
        md5, size = blob(out, a.launcher[0])
        if a.launcher_md5:  # the blob under the announced md5 holds the build, which then fails the check
            blobs = os.path.join(out, "launcher", "blobs")
            shutil.copy(os.path.join(blobs, md5 + ".gz"), os.path.join(blobs, a.launcher_md5 + ".gz"))
        catalog["launcher"] = {"version": a.launcher[1], "path": "launcher/blobs/", "size": size,
                               "md5": a.launcher_md5 or md5}
    os.makedirs(os.path.join(out, "launcher"), exist_ok=True)
    json.dump(catalog, open(os.path.join(out, "launcher", "catalog.json"), "w", encoding="utf-8"), ensure_ascii=False, indent=1)
    print("stand-in CDN content in", out)


if __name__ == "__main__":
    main()
