#!/usr/bin/env python3
"""Stand-in for the PrivoRa patch service (the download server behind the client's PatchAddress).

Not the real service: it packs a folder laid out like the client's installation root and serves
the result as static files over HTTP on 127.0.0.1, in the format the client's patch code reads
(PatchList, PatchEntry, PatchClient, PatchNotesWindow).

Usage:
  python3 patch_server.py build SOURCE OUTPUT   # SOURCE/Data/Shared/Interface.maim -> entry "Data/Shared/Interface.maim"
  python3 patch_server.py serve OUTPUT [PORT]   # http://127.0.0.1:PORT/ (default 8080)
Client Settings.json: "PatchAddress": "http://127.0.0.1:8080/" (the trailing '/' is required).

Files in SOURCE's subfolders are content; files directly in SOURCE (no '/' in the name, e.g.
PrivoRa.Client.exe, PrivoRa.Patcher.dll) are program files that the client stages for the patcher.
PATCH_NOTES.md (English) and PATCH_NOTES.<Language>.md (Japanese, SimplifiedChinese, Arabic, Greek)
directly in SOURCE are copied to OUTPUT as they are and left out of the list. Rebuilding while the server runs is safe: PList.Bin is replaced last.
"""
import functools
import hashlib
import http.server
import lzma
import os
import re
import shutil
import struct
import sys

LIST_NAME = "PList.Bin"
NOTES = re.compile(r"^PATCH_NOTES(\.[A-Za-z]+)?\.md$")
CHUNK = 1 << 20


def upload_name(name):
    # PatchEntry.UploadName: '/' becomes '-', then ".xz".
    return name.replace("/", "-") + ".xz"


def dotnet_string(text):
    # BinaryWriter.Write(string): 7-bit encoded byte length, then UTF-8 bytes.
    data = text.encode("utf-8")
    length, prefix = len(data), bytearray()
    while length >= 0x80:
        prefix.append((length & 0x7F) | 0x80)
        length >>= 7
    prefix.append(length)
    return bytes(prefix) + data


def collect(source):
    entries, notes = [], []
    for directory, folders, files in os.walk(source):
        folders.sort()
        for file in sorted(files):
            path = os.path.join(directory, file)
            name = os.path.relpath(path, source).replace(os.sep, "/")
            if "/" not in name and NOTES.match(name):
                notes.append(name)
            elif "\\" in name:
                sys.exit(f"'{name}': a backslash would be read as a folder on Windows.")
            else:
                entries.append(name)
    # The client keys entries, and the server keys uploads, ignoring case.
    seen = {}
    for name in entries:
        for key in (name.lower(), upload_name(name).lower()):
            if key in seen and seen[key] != name:
                sys.exit(f"'{name}' and '{seen[key]}' collide (names or upload names differ only by case or '/' vs '-').")
            seen[key] = name
    return entries, notes


def compress(path, target):
    # Standard .xz with a CRC64 check; the MD5 is over the uncompressed bytes (PatchClient.Fetch).
    md5 = hashlib.md5()
    packer = lzma.LZMACompressor(format=lzma.FORMAT_XZ, check=lzma.CHECK_CRC64)
    with open(path, "rb") as source, open(target, "wb") as output:
        while chunk := source.read(CHUNK):
            md5.update(chunk)
            output.write(packer.compress(chunk))
        output.write(packer.flush())
    return md5.digest(), os.path.getsize(target)


def build(source, output):
    source, output = os.path.abspath(source), os.path.abspath(output)
    if output == source or output.startswith(source + os.sep):
        sys.exit("OUTPUT must not lie inside SOURCE.")
    entries, notes = collect(source)
    os.makedirs(output, exist_ok=True)
    listing = [struct.pack("<i", len(entries))]
    written = {LIST_NAME}
    for name in entries:
        upload = upload_name(name)
        temporary = os.path.join(output, upload + ".tmp")
        checksum, size = compress(os.path.join(source, name), temporary)
        os.replace(temporary, os.path.join(output, upload))
        listing.append(dotnet_string(name) + checksum + struct.pack("<q", size))
        written.add(upload)
        print(f"{name} -> {upload} ({size} bytes, md5 {checksum.hex()})")
    for name in notes:
        shutil.copyfile(os.path.join(source, name), os.path.join(output, name))
        written.add(name)
        print(f"{name} (as is)")
    temporary = os.path.join(output, LIST_NAME + ".tmp")
    with open(temporary, "wb") as file:
        file.write(b"".join(listing))
    os.replace(temporary, os.path.join(output, LIST_NAME))
    # Files of an earlier build that are no longer listed are removed.
    for file in os.listdir(output):
        if file not in written and (file.endswith(".xz") or NOTES.match(file)):
            os.remove(os.path.join(output, file))
    print(f"{LIST_NAME}: {len(entries)} entries in {output}")


class Handler(http.server.SimpleHTTPRequestHandler):
    # The query string (PList.Bin?request=<guid>) is ignored by the static file lookup.
    # PatchNotesWindow reads the notes as text; everything else goes out as application/octet-stream.
    extensions_map = {**http.server.SimpleHTTPRequestHandler.extensions_map, ".md": "text/markdown; charset=utf-8"}


def serve(output, port):
    if not os.path.isfile(os.path.join(output, LIST_NAME)):
        sys.exit(f"{output} holds no {LIST_NAME}; run 'build' first.")
    handler = functools.partial(Handler, directory=os.path.abspath(output))
    with http.server.ThreadingHTTPServer(("127.0.0.1", port), handler) as server:
        print(f"Serving {output} at http://127.0.0.1:{port}/")
        try:
            server.serve_forever()
        except KeyboardInterrupt:
            pass


if __name__ == "__main__":
    arguments = sys.argv[1:]
    if len(arguments) == 3 and arguments[0] == "build":
        build(arguments[1], arguments[2])
    elif len(arguments) in (2, 3) and arguments[0] == "serve":
        serve(arguments[1], int(arguments[2]) if len(arguments) == 3 else 8080)
    else:
        sys.exit(__doc__)
