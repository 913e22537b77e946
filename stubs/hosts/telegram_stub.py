"""Telegram Bot API replacement for tests on http://127.0.0.1:${TELEGRAM_STUB_PORT:-18082} (AppSettings TelegramApiUrl).
Answers /bot<token>/getMe, setWebhook, deleteWebhook, getWebhookInfo, sendMessage, sendDocument, getFile and
/file/bot<token>/<path>, as Telegram.Bot calls them (JSON or multipart). Every call is appended as a JSON line to
${TELEGRAM_STUB_LOG:-/tmp/alranix-telegram.jsonl}; GET /sent[?token=] lists them.
POST /update/<token> {"text", "from_id", "first_name", "contact": {"phone_number"}, "document": {"name", "content_b64"}}
(or a whole Update) posts an update to the webhook set for the token and answers {"status", "body"} of the webhook."""
import base64, email, json, os, threading, time, urllib.error, urllib.parse, urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOG = os.environ.get("TELEGRAM_STUB_LOG", "/tmp/alranix-telegram.jsonl")
lock = threading.Lock()
webhooks, files, counter = {}, {}, [1000]


def next_id():
    with lock:
        counter[0] += 1
        return counter[0]


def record(row):
    row["time"] = time.time()
    with lock, open(LOG, "a") as f:
        f.write(json.dumps(row, ensure_ascii=False) + "\n")


def parse_body(ctype, raw):
    if "multipart/form-data" in ctype:
        msg = email.message_from_bytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + raw)
        fields = {}
        for part in msg.get_payload():
            name, data = part.get_param("name", header="content-disposition"), part.get_payload(decode=True) or b""
            if part.get_filename():
                fid = f"f{next_id()}"
                files[fid] = (part.get_filename(), data)
                fields[name] = {"file_id": fid, "file_name": part.get_filename(), "size": len(data)}
            else:
                text = data.decode("utf-8")
                try:
                    fields[name] = json.loads(text) if text[:1] in "{[" else text
                except ValueError:
                    fields[name] = text
        return {k: fields.get(v[9:], v) if isinstance(v, str) and v.startswith("attach://") else v for k, v in fields.items()}
    if "json" in ctype:
        return json.loads(raw or b"{}")
    return {k: v[0] for k, v in urllib.parse.parse_qs(raw.decode()).items()}


def message(chat_id, **extra):
    return dict(message_id=next_id(), date=int(time.time()), chat={"id": int(chat_id), "type": "private"}, **extra)


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj, ctype="application/json"):
        data = obj if isinstance(obj, bytes) else json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path == "/sent":
            token = urllib.parse.parse_qs(url.query).get("token", [None])[0]
            rows = [json.loads(l) for l in open(LOG)] if os.path.exists(LOG) else []
            return self.reply(200, [r for r in rows if token is None or r.get("token") == token])
        parts = url.path.split("/")
        if len(parts) > 3 and parts[1] == "file" and parts[-1] in files:
            return self.reply(200, files[parts[-1]][1], "application/octet-stream")
        if len(parts) == 3 and parts[1].startswith("bot"):
            return self.api(parts[1][3:], parts[2], dict(urllib.parse.parse_qsl(url.query)))
        self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found"})

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        parts = urllib.parse.urlparse(self.path).path.split("/")
        if len(parts) == 3 and parts[1] == "update":
            return self.post_update(parts[2], json.loads(raw or b"{}"))
        if len(parts) == 3 and parts[1].startswith("bot"):
            return self.api(parts[1][3:], parts[2], parse_body(self.headers.get("Content-Type", ""), raw))
        self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found"})

    def api(self, token, method, args):
        record({"token": token, "method": method, "args": args})
        m = method.lower()
        if m == "getme":
            result = {"id": 4242, "is_bot": True, "first_name": "AlraNix test bot", "username": os.environ.get("TELEGRAM_STUB_BOTNAME", "alranix_test_bot")}
        elif m == "setwebhook":
            webhooks[token], result = args.get("url", ""), True
        elif m == "deletewebhook":
            webhooks.pop(token, None)
            result = True
        elif m == "getwebhookinfo":
            result = {"url": webhooks.get(token, ""), "has_custom_certificate": False, "pending_update_count": 0}
        elif m == "sendmessage":
            result = message(args.get("chat_id"), text=args.get("text", ""))
        elif m == "senddocument":
            doc = args.get("document") or {}
            result = message(args.get("chat_id"), document={"file_id": doc.get("file_id", "x"), "file_unique_id": doc.get("file_id", "x"), "file_name": doc.get("file_name")})
        elif m == "getfile":
            fid = args.get("file_id")
            if fid not in files:
                return self.reply(400, {"ok": False, "error_code": 400, "description": "Bad Request: invalid file_id"})
            result = {"file_id": fid, "file_unique_id": fid, "file_size": len(files[fid][1]), "file_path": f"documents/{fid}"}
        else:
            return self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found: method not found"})
        self.reply(200, {"ok": True, "result": result})

    def post_update(self, token, body):
        if "update_id" in body:
            update = body
        else:
            uid = int(body.get("from_id", 5001))
            user = {"id": uid, "is_bot": False, "first_name": body.get("first_name", "Test")}
            msg = message(body.get("chat_id", uid), **{"from": user})
            if body.get("text") is not None:
                msg["caption" if body.get("document") else "text"] = body["text"]
            if body.get("contact"):
                msg["contact"] = {"first_name": user["first_name"], "user_id": uid, **body["contact"]}
            if body.get("document"):
                fid = f"f{next_id()}"
                files[fid] = (body["document"]["name"], base64.b64decode(body["document"].get("content_b64", "")))
                msg["document"] = {"file_id": fid, "file_unique_id": fid, "file_name": files[fid][0], "file_size": len(files[fid][1])}
            update = {"update_id": next_id(), "message": msg}
        url = body.get("webhook") or webhooks.get(token)
        if not url:
            return self.reply(409, {"status": 0, "body": "no webhook set for this token"})
        req = urllib.request.Request(url, json.dumps(update).encode(), {"Content-Type": "application/json"})
        try:
            with urllib.request.urlopen(req, timeout=60) as r:
                status, text = r.status, r.read().decode("utf-8", "replace")
        except urllib.error.HTTPError as e:
            status, text = e.code, e.read().decode("utf-8", "replace")
        record({"token": token, "method": "#update", "args": update, "status": status})
        self.reply(200, {"status": status, "body": text, "update": update})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(os.environ.get("TELEGRAM_STUB_PORT", "18082"))
    print(f"Telegram Bot API stub on http://127.0.0.1:{port}/", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
