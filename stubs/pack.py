#!/usr/bin/env python3
# Stand-in for the packaging tool: writes a setup package,
# [Install.exe, if given][stored files][setup JSON, UTF-8][8-byte little-endian JSON length].
# Usage: python3 pack.py <folder> <output> [<Install.exe to put first>]
import json
import os
import struct
import sys

folder, output = sys.argv[1], sys.argv[2]
with open(os.path.join(folder, "setup.json"), encoding="utf-8") as f:
    setup = json.load(f)
with open(output, "wb") as out:
    if len(sys.argv) > 3:
        with open(sys.argv[3], "rb") as exe:
            out.write(exe.read())
    setup["files"] = []
    for root, dirs, names in os.walk(folder):
        dirs.sort()
        for name in sorted(names):
            path = os.path.join(root, name)
            rel = os.path.relpath(path, folder).replace(os.sep, "\\")
            if rel == "setup.json":
                continue
            with open(path, "rb") as f:
                data = f.read()
            setup["files"].append({"name": rel, "offset": out.tell(), "size": len(data)})
            out.write(data)
    text = json.dumps(setup, ensure_ascii=False).encode("utf-8")
    out.write(text)
    out.write(struct.pack("<q", len(text)))
