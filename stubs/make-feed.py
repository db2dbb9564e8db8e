#!/usr/bin/env python3
# Stand-in for the update server: builds a feed folder from a client folder, to be served with
# `python3 -m http.server`. It writes release.json (version, and each file's path, SHA-256, size and
# gzip size) and every file gzip-compressed as <path>.gz.
# Usage: make-feed.py VERSION CLIENT_FOLDER FEED_FOLDER
import gzip, hashlib, json, os, sys

version, client, feed = sys.argv[1:4]
files = []
for folder, _, names in os.walk(client):
    for name in sorted(names):
        source = os.path.join(folder, name)
        path = os.path.relpath(source, client).replace(os.sep, "/")
        data = open(source, "rb").read()
        packed = os.path.join(feed, path + ".gz")
        os.makedirs(os.path.dirname(packed), exist_ok=True)
        with open(packed, "wb") as out:
            out.write(gzip.compress(data))
        files.append({"path": path, "sha256": hashlib.sha256(data).hexdigest(),
                      "bytes": len(data), "downloadBytes": os.path.getsize(packed)})
with open(os.path.join(feed, "release.json"), "w") as out:
    json.dump({"version": version, "files": files}, out, indent=1)
