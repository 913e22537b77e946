"""WhatsApp gateway API replacement for tests on http://127.0.0.1:${WHATSAPP_STUB_PORT:-18083} (AppSettings WhatsappApiUrl),
in the v3 form the code calls with "Authorization: Bearer <api key>": PATCH/GET /v3/webhooks (a new webhooksUri gets
the {"test": true} probe, as the real gateway does), GET /v3/channels, POST /v3/message (a contentUri is downloaded and its
status, file name and size kept). Every call is appended as a JSON line to ${WHATSAPP_STUB_LOG:-/tmp/alranix-whatsapp.jsonl};
GET /sent[?token=] lists them. POST /update/<api key> {"chatId", "text", "authorName", "file": {"name", "content_b64"}}
posts an incoming message (a file is served at /files/<id>) to the webhook and answers {"status", "body"} of the webhook."""
import base64, json, os, threading, time, urllib.error, urllib.parse, urllib.request, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOG = os.environ.get("WHATSAPP_STUB_LOG", "/tmp/alranix-whatsapp.jsonl")
CHANNEL = os.environ.get("WHATSAPP_STUB_CHANNEL", "3f1c2a4e-0000-4000-8000-000000000001")
lock = threading.Lock()
webhooks, files = {}, {}


def record(row):
    row["time"] = time.time()
    with lock, open(LOG, "a") as f:
        f.write(json.dumps(row, ensure_ascii=False) + "\n")


def post(url, obj):
    req = urllib.request.Request(url, json.dumps(obj).encode(), {"Content-Type": "application/json"})
    try:
        with urllib.request.urlopen(req, timeout=60) as r:
            return r.status, r.read().decode("utf-8", "replace")
    except urllib.error.HTTPError as e:
        return e.code, e.read().decode("utf-8", "replace")
    except OSError as e:
        return 0, str(e)


def fetch(url):
    try:
        with urllib.request.urlopen(url, timeout=60) as r:
            data = r.read()
            return {"status": r.status, "disposition": r.headers.get("Content-Disposition"), "size": len(data),
                    "b64": base64.b64encode(data).decode() if len(data) < 65536 else None}
    except urllib.error.HTTPError as e:
        return {"status": e.code}
    except OSError as e:
        return {"status": 0, "error": str(e)}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj, ctype="application/json"):
        data = obj if isinstance(obj, bytes) else json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def token(self):
        auth = self.headers.get("Authorization", "")
        return auth[7:] if auth.startswith("Bearer ") else None

    def body(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        return json.loads(raw or b"{}")

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path == "/sent":
            token = urllib.parse.parse_qs(url.query).get("token", [None])[0]
            rows = [json.loads(l) for l in open(LOG)] if os.path.exists(LOG) else []
            return self.reply(200, [r for r in rows if token is None or r.get("token") == token])
        if url.path.startswith("/files/") and url.path[7:] in files:
            name, data = files[url.path[7:]]
            return self.reply(200, data, "application/octet-stream")
        if not self.token():
            return self.reply(401, {"error": "unauthorized"})
        if url.path == "/v3/channels":
            return self.reply(200, [{"channelId": CHANNEL, "transport": "whatsapp", "plainId": "79990000000", "state": "active"}])
        if url.path == "/v3/webhooks":
            return self.reply(200, webhooks.get(self.token(), {"webhooksUri": None}))
        self.reply(404, {"error": "not found"})

    def do_PATCH(self):
        token, body = self.token(), self.body()
        if not token or self.path != "/v3/webhooks":
            return self.reply(401 if not token else 404, {"error": "unauthorized" if not token else "not found"})
        uri = body.get("webhooksUri")
        row = {"token": token, "method": "PATCH /v3/webhooks", "args": body}
        if uri:
            row["probe"], _ = post(uri, {"test": True})
            if row["probe"] != 200:
                record(row)
                return self.reply(400, {"error": "webhooksUri check failed", "status": row["probe"]})
        webhooks[token] = body
        record(row)
        self.reply(200, {"ok": True})

    def do_POST(self):
        path = urllib.parse.urlparse(self.path).path
        if path.startswith("/update/"):
            return self.post_update(path[8:], self.body())
        token, body = self.token(), self.body()
        if not token:
            return self.reply(401, {"error": "unauthorized"})
        if path != "/v3/message":
            return self.reply(404, {"error": "not found"})
        row = {"token": token, "method": "POST /v3/message", "args": body}
        if body.get("contentUri"):
            row["content"] = fetch(body["contentUri"])
        record(row)
        if not body.get("chatId") or not body.get("channelId"):
            return self.reply(400, {"error": "chatId and channelId are required"})
        self.reply(201, {"messageId": str(uuid.uuid4()), "chatId": body["chatId"]})

    def post_update(self, token, body):
        url = body.get("webhook") or (webhooks.get(token) or {}).get("webhooksUri")
        if not url:
            return self.reply(409, {"status": 0, "body": "no webhook set for this key"})
        msg = {"messageId": str(uuid.uuid4()), "channelId": CHANNEL, "chatType": "whatsapp", "chatId": body.get("chatId", "79991234567"),
               "dateTime": time.strftime("%Y-%m-%dT%H:%M:%S.000Z", time.gmtime()), "type": "text", "status": "inbound",
               "text": body.get("text"), "authorName": body.get("authorName"), "isEcho": bool(body.get("isEcho")),
               "contact": {"name": body.get("authorName")}}
        if body.get("file"):
            fid = uuid.uuid4().hex
            files[fid] = (body["file"]["name"], base64.b64decode(body["file"].get("content_b64", "")))
            host, port = self.server.server_address[:2]
            msg.update(type="document", contentUri=f"http://{host}:{port}/files/{fid}/{urllib.parse.quote(body['file']['name'])}")
            files[fid + "/" + urllib.parse.quote(body["file"]["name"])] = files[fid]
        status, text = post(url, {"messages": [msg]})
        record({"token": token, "method": "#update", "args": msg, "status": status})
        self.reply(200, {"status": status, "body": text, "message": msg})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(os.environ.get("WHATSAPP_STUB_PORT", "18083"))
    print(f"WhatsApp gateway stub on http://127.0.0.1:{port}/", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
