"""Stand-in for the app's site (the door), which is not on this machine.

A small server on 127.0.0.1 at the port it is given. It serves /app and /get-the-app as plain pages,
/downloads/apps listing the .msi installers in the folder it is given, each with the version it is told
and the file's real SHA-256, and the installers themselves under /downloads/<file>.

    python3 door.py --port 8765 --folder installers --version 1.5.0
"""
import argparse
import hashlib
import http.server
import json
import os

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--folder", required=True)
parser.add_argument("--version", required=True)
args = parser.parse_args()


def installers():
    return sorted(n for n in os.listdir(args.folder) if n.endswith(".msi"))


def listing():
    apps = []
    for name in installers():
        with open(os.path.join(args.folder, name), "rb") as f:
            sha = hashlib.sha256(f.read()).hexdigest()
        apps.append({"platform": "windows-x64", "version": args.version, "url": "/downloads/" + name, "sha256": sha})
    return json.dumps({"apps": apps}).encode()


class Door(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        kind = "text/html"
        if path in ("/app", "/get-the-app"):
            body = f"<!doctype html><title>IM Runway</title><p>{path}</p>".encode()
        elif path == "/downloads/apps":
            body, kind = listing(), "application/json"
        elif path.startswith("/downloads/") and path[len("/downloads/"):] in installers():
            with open(os.path.join(args.folder, path[len("/downloads/"):]), "rb") as f:
                body, kind = f.read(), "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Door).serve_forever()
