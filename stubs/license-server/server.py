#!/usr/bin/env python3
"""Stand-in for the Galtetro Tweaks licence server (https://license-server.example).

Not the real server: it serves the sign-in settings and the version check, and it refuses
every licence. /v1/auth/discord, /v1/session and /v1/catalog answer 403 not_whitelisted;
/v1/session/end answers ok. It never signs anything.

Settings (settings.json beside this file, read on every request):
  version     the version the check reports (default: the program's own, 1.3.3)
  minVersion  the minimum version (default: none)
  download    a file beside this script to offer as the new version; its size and
              SHA-256 are computed from the file and only it is served under /download/
"""
import hashlib
import json
import os
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
HOST = "license-server.example"
REDIRECT = "http://127.0.0.1:53134/dalvidex"


def settings():
    try:
        with open(os.path.join(HERE, "settings.json"), encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return {}


class Handler(BaseHTTPRequestHandler):
    def send_json(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/v1/auth/config":
            return self.send_json(200, {"clientId": "stand-in-client", "redirectUri": REDIRECT,
                                        "scope": "identify", "authorizeUrl": ""})
        if path == "/v1/update":
            s = settings()
            notice = {"version": s.get("version", "1.3.3"), "minVersion": s.get("minVersion", ""),
                      "downloadUrl": "", "sha256": "", "size": 0, "notes": ""}
            name = s.get("download")
            if name and os.path.isfile(os.path.join(HERE, name)):
                with open(os.path.join(HERE, name), "rb") as f:
                    data = f.read()
                notice.update(downloadUrl=f"https://{HOST}/download/{name}",
                              sha256=hashlib.sha256(data).hexdigest(), size=len(data))
            return self.send_json(200, notice)
        if path.startswith("/download/"):
            name = settings().get("download")
            file = os.path.join(HERE, name or "")
            if name and path == "/download/" + name and os.path.isfile(file):
                with open(file, "rb") as f:
                    data = f.read()
                self.send_response(200)
                self.send_header("Content-Type", "application/octet-stream")
                self.send_header("Content-Length", str(len(data)))
                self.end_headers()
                self.wfile.write(data)
                return
        self.send_json(404, {"ok": False, "error": "not_found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        path = self.path.split("?")[0]
        if path == "/v1/session/end":
            return self.send_json(200, {"ok": True})
        if path in ("/v1/auth/discord", "/v1/session", "/v1/catalog"):
            return self.send_json(403, {"ok": False, "error": "not_whitelisted",
                                        "message": "Dieses Konto ist nicht freigeschaltet."})
        self.send_json(404, {"ok": False, "error": "not_found"})

    def log_message(self, fmt, *args):
        sys.stderr.write("license-stand-in: " + (fmt % args) + "\n")


def main():
    cert, key, port = sys.argv[1], sys.argv[2], int(sys.argv[3]) if len(sys.argv) > 3 else 443
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
