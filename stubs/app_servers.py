#!/usr/bin/env python3
"""Stand-ins for the three servers the program's start talks to, one per run:
  license  the licence service (the calls of DodoLicenseClient). It always refuses: activate and
           deactivate answer 404 with a JSON message, validate answers {"valid": false}.
  trial    the trial server (TrialEnrollmentClient). It refuses: status answers active false.
  update   the update server: GET of any path serves the manifest file (--manifest, by default
           update-manifest.json beside this script).
Started by the tests:
    python3 stubs/app_servers.py license|trial|update [--manifest FILE]
It binds 127.0.0.1 on a port chosen at start, prints "port N" on its first line and serves until
killed.
"""
import argparse, json, os
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = None


def now():
    return datetime.now(timezone.utc).isoformat()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *_):
        pass

    def reply(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_json(self):
        """The request body as JSON; HttpClient sends JSON bodies chunked."""
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                if size == 0:
                    self.rfile.readline()
                    break
                data += self.rfile.read(size)
                self.rfile.readline()
        else:
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        return json.loads(data or b"{}")

    def do_POST(self):
        try:
            body = self.read_json()
        except ValueError:
            return self.reply(400, {"message": "The request body is not JSON."})
        route = (args.kind, self.path)
        if route == ("license", "/licenses/validate"):
            self.reply(200, {"valid": False})
        elif route in (("license", "/licenses/activate"), ("license", "/licenses/deactivate")):
            self.reply(404, {"code": "NOT_FOUND", "message": "License key %r was not found." % body.get("license_key")})
        elif route == ("trial", "/api/trial/status"):
            self.reply(200, {"active": False, "serverTimeUtc": now()})
        else:
            self.reply(404, {"message": "No such route."})

    def do_GET(self):
        if args.kind != "update":
            return self.reply(404, {"message": "No such route."})
        with open(args.manifest, "rb") as handle:
            self.reply(200, handle.read())


def main():
    global args
    parser = argparse.ArgumentParser()
    parser.add_argument("kind", choices=["license", "trial", "update"])
    parser.add_argument("--manifest", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "update-manifest.json"))
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    print("port", server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
