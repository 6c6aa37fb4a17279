#!/usr/bin/env python3
"""Stand-in for the company server (https://license-service.example/) that Magic Desk talks to.

Written from the program's callers (LicenseTest.Run, Local.Request, the To Order page, the
server backup and the activity ping). It keeps its state in memory. The licence part always
refuses: api/check answers 401 and api/register records the installation as "rejected". It never
issues a lease or an "active" status.

Usage: server.py CERT KEY [PORT]   (listens on 127.0.0.1, port 443 by default)
"""
import datetime, itertools, json, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PAGE = 25
lock = threading.Lock()
ids = itertools.count(1)
orders = {}        # id -> order (OrderItem's fields)
suppliers = {}     # team -> list of names
backups = {}       # installationId -> {"version": n, "files": {...} or None}
users = {}         # installationId -> username sent at registration


class Refused(Exception):
    def __init__(self, code, error):
        super().__init__(error)
        self.code, self.error = code, error


def now():
    return datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def text(data, key):
    value = data.get(key)
    return value.strip() if isinstance(value, str) else ""


def team_of(data):
    team = text(data, "team")
    if not team:
        raise Refused(400, "Missing team.")
    return team


def order_for(data, team):
    order = orders.get(str(data.get("id")))
    if order is None or order["team"] != team:
        raise Refused(404, "Order not found.")
    if data.get("version") != order["version"]:
        raise Refused(409, "This order was changed by someone else. Refresh and try again.")
    return order


def fields(data, order):
    for key in ("supplier", "item", "part_no", "description", "quantity", "link"):
        order[key] = text(data, key)
    if not order["supplier"] or not order["item"] or not order["quantity"]:
        raise Refused(400, "Supplier, item and quantity are required.")


def api_orders(data):
    op, team = data.get("op"), team_of(data)
    who = users.get(data["installationId"], data["installationId"][:8])
    if op in ("list", "history"):
        offset = data.get("offset") if isinstance(data.get("offset"), int) else 0
        rows = [o for o in orders.values() if o["team"] == team and bool(o["done_at"]) == (op == "history")]
        return {"items": rows[offset:offset + PAGE], "more": offset + PAGE < len(rows)}
    if op == "add":
        order = {"id": str(next(ids)), "team": team, "version": 1, "created_by": who, "created_at": now(),
                 "done_by": None, "done_at": None}
        fields(data, order)
        orders[order["id"]] = order
        return order
    if op == "suppliers":
        return {"items": sorted(suppliers.get(team, []), key=str.lower)}
    if op in ("supplier-add", "supplier-delete"):
        name, names = text(data, "name"), suppliers.setdefault(team, [])
        if not name or not isinstance(data.get("configVersion"), int):
            raise Refused(400, "Missing supplier name or configuration version.")
        names[:] = [n for n in names if n.lower() != name.lower()] + ([name] if op == "supplier-add" else [])
        return {"items": names}
    if op not in ("edit", "ordered", "restore", "delete"):
        raise Refused(400, "Unknown operation.")
    order = order_for(data, team)
    if op == "delete":
        del orders[order["id"]]
        return {}
    if op == "edit":
        changed = dict(order)
        fields(data, changed)
        order.update(changed)
    else:
        order["done_by"], order["done_at"] = (who, now()) if op == "ordered" else (None, None)
    order["version"] += 1
    return order


def api_backup(data):
    saved = backups.setdefault(data["installationId"], {"version": 0, "files": None})
    if data.get("op") == "get":
        return saved
    if data.get("op") != "put" or not isinstance(data.get("files"), dict):
        raise Refused(400, "Unknown backup operation.")
    if data.get("expectedVersion") != saved["version"]:
        raise Refused(409, "The server backup changed since it was read. Try again.")
    saved["version"] += 1
    saved["files"] = data["files"]
    return {"version": saved["version"]}


def api_register(data):
    users[data["installationId"]] = text(data, "username") or data["installationId"][:8]
    return {"mode": "diagnostic", "installationId": data["installationId"], "status": "rejected", "folders": []}


def api_check(data):
    raise Refused(401, "Installation not registered.")


ROUTES = {"/api/check": api_check, "/api/register": api_register, "/api/orders": api_orders,
          "/api/backup": api_backup, "/api/activity": lambda data: {}}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            route = ROUTES.get(self.path)
            if route is None:
                raise Refused(404, "Unknown route.")
            auth = self.headers.get("Authorization", "")
            if not auth.startswith("Bearer ") or len(auth) <= 7:
                raise Refused(401, "Missing credential.")
            try:
                data = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            except ValueError:
                raise Refused(400, "Invalid JSON.")
            if not isinstance(data, dict) or not text(data, "installationId"):
                raise Refused(400, "Missing installation ID.")
            with lock:
                self.reply(200, route(data))
        except Refused as refused:
            self.reply(refused.code, {"error": refused.error})

    def reply(self, code, value):
        body = json.dumps(value).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
