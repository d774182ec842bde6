#!/usr/bin/env python3
"""Stand-in for the update server, which can't be had here.

    python3 stubs/updateserver.py PORT FOLDER

Serves on 127.0.0.1:PORT. A GET on a path that ends with / (the update URL) answers
{"packages": [{"appid", "appversion", "url"}]}, built from the installer files in FOLDER, each named
<appid>-<version>.<extension> (takecareconnector-1.2.0.exe); a GET on <update URL><file name> sends that file.
"""
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PACKAGE_NAME = re.compile(r"^(?P<appid>.+)-(?P<version>\d+(\.\d+){1,3})\.[^.]+$")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        name = os.path.basename(self.path.split("?")[0])
        path = os.path.join(FOLDER, name)
        if not name:
            packages = [{"appid": m["appid"], "appversion": m["version"], "url": f}
                        for f in sorted(os.listdir(FOLDER)) if (m := PACKAGE_NAME.match(f))]
            self.answer(200, "application/json", json.dumps({"packages": packages}).encode())
        elif os.path.isfile(path):
            with open(path, "rb") as f:
                self.answer(200, "application/octet-stream", f.read())
        else:
            self.answer(404, "text/plain", b"not found")

    def answer(self, status, content_type, body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    FOLDER = sys.argv[2]
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
