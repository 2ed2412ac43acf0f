"""Stand-in for IM Runway's helper, the product's own Python program, which is not in this repository.

It reads the --settings file, listens on 127.0.0.1 on a free port, makes a random token and prints the
handover line http://127.0.0.1:<port>/#port=<port>&token=<token>. A request that carries the token
(Authorization: Bearer <token>) is answered with the settings' repositories, read again each time;
any other request is refused. It runs until it is ended."""
import argparse
import http.server
import json
import secrets

parser = argparse.ArgumentParser()
parser.add_argument("--settings", required=True)
settings = parser.parse_args().settings
token = secrets.token_urlsafe(24)


def repositories():
    try:
        with open(settings, encoding="utf-8") as f:
            return json.load(f).get("repositories", [])
    except (OSError, ValueError, AttributeError):
        return []


class Helper(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if not secrets.compare_digest(self.headers.get("Authorization", ""), "Bearer " + token):
            self.send_error(403, "no token")
            return
        body = json.dumps({"repositories": repositories()}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Helper)
port = server.server_address[1]
print(f"http://127.0.0.1:{port}/#port={port}&token={token}", flush=True)
server.serve_forever()
