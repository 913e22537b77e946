#!/usr/bin/env python3
"""SMS gateway replacement for tests on http://127.0.0.1:${SMS_STUB_PORT:-18081}/ (the SmsGateway.GatewayURL).
Takes the three formats the code posts: MTS form data (msid, message, naming, password), MTS Marketolog JSON
and the XML templates. Each SMS is appended as a JSON line to ${SMS_STUB_LOG:-/tmp/alranix-sms.jsonl};
GET / lists them. With SMS_STUB_PASSWORD set, a form post with another password gets INCORRECT_PASSWORD."""
import json, os, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOG = os.environ.get("SMS_STUB_LOG", "/tmp/alranix-sms.jsonl")
PASSWORD = os.environ.get("SMS_STUB_PASSWORD")


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, ctype):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        rows = [json.loads(l) for l in open(LOG)] if os.path.exists(LOG) else []
        self.reply(200, json.dumps(rows, ensure_ascii=False), "application/json")

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        ctype = self.headers.get("Content-Type", "")
        row = {"time": time.time(), "path": self.path, "contentType": ctype, "raw": raw}
        if "x-www-form-urlencoded" in ctype:
            form = {k: v[0] for k, v in urllib.parse.parse_qs(raw).items()}
            if PASSWORD is not None and form.get("password") != PASSWORD:
                return self.reply(400, "INCORRECT_PASSWORD", "text/plain")
            row.update(recipient=form.get("msid"), message=form.get("message"), sender=form.get("naming"))
        elif "json" in ctype:
            row["json"] = json.loads(raw or "{}")
        with open(LOG, "a") as f:
            f.write(json.dumps(row, ensure_ascii=False) + "\n")
        if "xml" in ctype:
            return self.reply(200, "<?xml version=\"1.0\" encoding=\"utf-8\"?><package><status>ok</status></package>", "text/xml")
        self.reply(200, json.dumps({"status": "ok"}), "application/json")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(os.environ.get("SMS_STUB_PORT", "18081"))
    print(f"SMS gateway stub on http://127.0.0.1:{port}/", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
