#!/usr/bin/env python3
"""Asterisk PBX click-to-call replacement for tests on http://127.0.0.1:${ASTERISK_STUB_PORT:-18084} (Asterisk.Path of
the Asterisk row). GET /api/c2c.php?operator=&client= (Basic authentication: the row's Login and Password) records the
call and answers OK; GET /calls lists the calls recorded ({operator, client, authorization})."""
import json, os, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

calls = []


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, ctype="text/plain"):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path == "/calls":
            return self.reply(200, json.dumps(calls), "application/json")
        if url.path != "/api/c2c.php":
            return self.reply(404, "not found")
        q = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        if not q.get("operator") or not q.get("client"):
            return self.reply(400, "operator and client required")
        calls.append({"operator": q["operator"], "client": q["client"], "authorization": self.headers.get("Authorization")})
        self.reply(200, "OK")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(os.environ.get("ASTERISK_STUB_PORT", "18084"))
    print(f"Asterisk stub on http://127.0.0.1:{port}/", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
