#!/usr/bin/env python3
"""Zabbix API replacement for tests: JSON-RPC 2.0 on http://127.0.0.1:${ZABBIX_STUB_PORT:-18080}/api_jsonrpc.php.
Answers apiinfo.version, user.login (Admin/zabbix or ZABBIX_STUB_USER/_PASSWORD), template.get, host.get,
item.get, history.get, and host.create/item.create/history.push to add data. Data: the JSON file
ZABBIX_STUB_DATA if set (and written back on changes), else a small built-in set."""
import json, os, secrets, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA_FILE = os.environ.get("ZABBIX_STUB_DATA")
USER = os.environ.get("ZABBIX_STUB_USER", "Admin")
PASSWORD = os.environ.get("ZABBIX_STUB_PASSWORD", "zabbix")
DEFAULT = {
    "templates": [{"templateid": "10001", "host": "Template OS Linux", "name": "Template OS Linux"}],
    "hosts": [{"hostid": "10101", "host": "web01", "name": "web01", "status": "0", "templateids": ["10001"]},
              {"hostid": "10102", "host": "db01", "name": "db01", "status": "0", "templateids": ["10001"]}],
    "items": [{"itemid": "20001", "hostid": "10001", "name": "Software", "key_": "system.sw.packages", "value_type": "4", "status": "0"},
              {"itemid": "20002", "hostid": "10001", "name": "Owner", "key_": "owner", "value_type": "1", "status": "0"},
              {"itemid": "20003", "hostid": "10001", "name": "CPU count", "key_": "system.cpu.num", "value_type": "3", "status": "0"},
              {"itemid": "21001", "hostid": "10101", "name": "Software", "key_": "system.sw.packages", "value_type": "4", "status": "0"},
              {"itemid": "21002", "hostid": "10101", "name": "Owner", "key_": "owner", "value_type": "1", "status": "0"},
              {"itemid": "21003", "hostid": "10101", "name": "CPU count", "key_": "system.cpu.num", "value_type": "3", "status": "0"},
              {"itemid": "22003", "hostid": "10102", "name": "CPU count", "key_": "system.cpu.num", "value_type": "3", "status": "0"}],
    "history": [{"itemid": "21001", "clock": "1700000000", "value": "nginx\nopenssl\npostgresql-client"},
                {"itemid": "21002", "clock": "1700000000", "value": "DOMAIN\\admin"},
                {"itemid": "21003", "clock": "1700000000", "value": "4"},
                {"itemid": "22003", "clock": "1700000000", "value": "8"}],
}
lock = threading.Lock()
data = json.load(open(DATA_FILE)) if DATA_FILE and os.path.exists(DATA_FILE) else json.loads(json.dumps(DEFAULT))
tokens = set()


def ids(v):
    return None if v is None else [str(x) for x in (v if isinstance(v, list) else [v])]


def save():
    if DATA_FILE:
        json.dump(data, open(DATA_FILE, "w"), indent=1)


def item_out(i):
    hist = sorted((h for h in data["history"] if h["itemid"] == i["itemid"]), key=lambda h: int(h["clock"]))
    return dict(i, lastclock=hist[-1]["clock"] if hist else "0", lastvalue=hist[-1]["value"] if hist else "")


def call(method, p, auth):
    if method == "apiinfo.version":
        return "6.0.0"
    if method == "user.login":
        if (p.get("username") or p.get("user")) != USER or p.get("password") != PASSWORD:
            raise ValueError("Incorrect user name or password or account is temporarily blocked.")
        token = secrets.token_hex(16)
        tokens.add(token)
        return token
    if auth not in tokens:
        raise PermissionError("Session terminated, re-login, please.")
    if method == "template.get":
        t, h = ids(p.get("templateids")), ids(p.get("hostids"))
        linked = {x for host in data["hosts"] if h is None or host["hostid"] in h for x in host.get("templateids", [])}
        return [x for x in data["templates"] if (t is None or x["templateid"] in t) and (h is None or x["templateid"] in linked)]
    if method == "host.get":
        h, t = ids(p.get("hostids")), ids(p.get("templateids"))
        return [{k: v for k, v in x.items() if k != "templateids"} for x in data["hosts"]
                if (h is None or x["hostid"] in h) and (t is None or set(t) & set(x.get("templateids", [])))]
    if method == "item.get":
        owners = (ids(p.get("hostids")) or []) + (ids(p.get("templateids")) or [])
        i = ids(p.get("itemids"))
        return [item_out(x) for x in data["items"] if (not owners or x["hostid"] in owners) and (i is None or x["itemid"] in i)]
    if method == "history.get":
        i = ids(p.get("itemids"))
        rows = sorted((x for x in data["history"] if i is None or x["itemid"] in i), key=lambda x: int(x["clock"]),
                      reverse=p.get("sortorder") == "DESC")
        return rows[: int(p["limit"])] if p.get("limit") else rows
    if method == "host.create":
        hostid = str(max([int(x["hostid"]) for x in data["hosts"]] + [10100]) + 1)
        data["hosts"].append({"hostid": hostid, "host": p["host"], "name": p.get("name", p["host"]), "status": "0",
                              "templateids": [str(t["templateid"]) for t in p.get("templates", [])]})
        save()
        return {"hostids": [hostid]}
    if method == "item.create":
        itemid = str(max([int(x["itemid"]) for x in data["items"]] + [20000]) + 1)
        data["items"].append({"itemid": itemid, "hostid": str(p["hostid"]), "name": p["name"], "key_": p["key_"],
                              "value_type": str(p.get("value_type", 4)), "status": "0"})
        save()
        return {"itemids": [itemid]}
    if method == "history.push":
        for row in p if isinstance(p, list) else [p]:
            data["history"].append({"itemid": str(row["itemid"]), "clock": str(row["clock"]), "value": str(row["value"])})
        save()
        return {"response": "success"}
    raise LookupError(f"Method \"{method}\" not found.")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        auth = req.get("auth") or (self.headers.get("Authorization") or "").replace("Bearer ", "")
        try:
            with lock:
                res = {"jsonrpc": "2.0", "result": call(req.get("method"), req.get("params") or {}, auth), "id": req.get("id")}
        except Exception as e:
            code = -32601 if isinstance(e, LookupError) else -32602 if isinstance(e, PermissionError) else -32500
            res = {"jsonrpc": "2.0", "error": {"code": code, "message": "Application error.", "data": str(e)}, "id": req.get("id")}
        body = json.dumps(res).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(os.environ.get("ZABBIX_STUB_PORT", "18080"))
    print(f"Zabbix API stub on http://127.0.0.1:{port}/api_jsonrpc.php", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
