#!/usr/bin/env python3
"""Stand-in for the modpack API, which can't be had here. Serves on 127.0.0.1:PORT.
GET /api/modpack answers {"url":"http://127.0.0.1:PORT/modpack.zip"}; GET /modpack.zip answers a zip
built at that moment from FOLDER (default: stubs/modpack/); any other path answers 404.
Usage: modpack_api.py PORT [FOLDER]"""
import io, json, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = int(sys.argv[1])
FOLDER = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "modpack")


def zip_folder(folder):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for root, _, files in os.walk(folder):
            for name in files:
                path = os.path.join(root, name)
                archive.write(path, os.path.relpath(path, folder))
    return buffer.getvalue()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/modpack":
            body = json.dumps({"url": f"http://127.0.0.1:{PORT}/modpack.zip"}, separators=(",", ":")).encode()
            kind = "application/json"
        elif self.path == "/modpack.zip":
            body, kind = zip_folder(FOLDER), "application/zip"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
