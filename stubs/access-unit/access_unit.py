#!/usr/bin/env python3
"""Stand-in for an Onfit access unit (the device manager's Onfit.AccessUnit): its HTTPS REST API.

It keeps a configuration (XML; a new unit's by default) with the users and cards that the device
manager syncs into it, a log of subscriptions, its outputs and its automation, and answers
(Basic authentication with --user/--password; every answer {"success":..., "result"|"error"}):
  GET  /api/system/info                  -> its identity
  POST /api/log/subscribe?filter=...     -> a subscription id; GET /api/log/pull?id=&timeout= waits
       for the subscription's events; POST /api/log/unsubscribe?id= ends it (an unknown id: error)
  POST /api/io/ctrl?action=on|off&port=  -> switches an output (relay1, relay2)
  POST /api/automation/trigger?triggerId= -> runs the automation (Unlock opens the door, Deny refuses)
  GET  /api/config, PUT /api/config (multipart part blob-cfg) -> reads / replaces the configuration
                                            (one of another Version is refused)
  POST /stand-in/card  (body: the card's UID in hex) -> the reader reads that card: a CardEntered
       event, valid when the UID is a card of the configuration, goes to the subscriptions.
The device manager's address setting points at 127.0.0.1; the code asks https on port 443.
Usage: access_unit.py [--port 443] [--user admin] [--password pw] [--config FILE] [--dir DIR]
(the certificate, self-signed, is written into DIR with openssl).
"""
import argparse, base64, json, os, re, ssl, subprocess, threading, time, uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

NEW_UNIT = ('<Config Version="17"><Profiles>'
            + "".join('<Profile At="%d"><Name/><Schedule/></Profile>' % i for i in range(4))
            + "</Profiles><Directory/></Config>")

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=443)
parser.add_argument("--user", default="admin")
parser.add_argument("--password", default="pw")
parser.add_argument("--config")
parser.add_argument("--dir", default="/tmp/access-unit")
args = parser.parse_args()

lock = threading.Condition()
config = open(args.config).read() if args.config else NEW_UNIT
subscriptions = {}          # id -> {"filter": set, "events": []}
outputs = {"relay1": "off", "relay2": "off"}
next_event = [1]


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)


def cards():
    """The card UIDs of the configuration (Card, or Card/Id before Version 17)."""
    root = ET.fromstring(config)
    return {((card.findtext("Id") or card.text or "").strip().upper()) for card in root.iter("Card")} - {""}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def answer(self, status, body, content_type="application/json"):
        data = body.encode() if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        if status == 401:
            self.send_header("WWW-Authenticate", 'Basic realm="AccessUnit"')
        self.end_headers()
        try:
            self.wfile.write(data)
        except OSError:         # the device gave up waiting (a pull cancelled on close)
            pass

    def result(self, value=None):
        self.answer(200, json.dumps({"success": True, "result": value} if value is not None else {"success": True}))

    def error(self, code, description):
        self.answer(200, json.dumps({"success": False, "error": {"code": code, "description": description}}))

    def handle_any(self, method):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        expected = "Basic " + base64.b64encode(("%s:%s" % (args.user, args.password)).encode()).decode()
        if not url.path.startswith("/stand-in/") and self.headers.get("Authorization") != expected:
            log("%s %s -> 401" % (method, self.path))
            return self.answer(401, "")
        log("%s %s %s" % (method, self.path, ("(%d bytes)" % len(body)) if body else ""))
        getattr(self, "do_" + re.sub(r"\W", "_", method + url.path), self.unknown)(query, body)

    def unknown(self, query, body):
        self.answer(404, json.dumps({"success": False, "error": {"code": 1, "description": "unknown request"}}))

    def do_GET_api_system_info(self, query, body):
        self.result({"deviceName": "Entrance", "variant": "Access Unit 2.0", "hwVersion": "535v1",
                     "swVersion": "2.31.0.40.5", "serialNumber": "54-1234-5678"})

    def do_POST_api_log_subscribe(self, query, body):
        with lock:
            sid = str(uuid.uuid4().int % 10**9)
            subscriptions[sid] = {"filter": set(query.get("filter", "").split(",")), "events": []}
        self.result({"id": sid})

    def do_GET_api_log_pull(self, query, body):
        end = time.time() + int(query.get("timeout", "0"))
        with lock:
            while query.get("id") in subscriptions and not subscriptions[query["id"]]["events"] and time.time() < end:
                lock.wait(end - time.time())
            if query.get("id") not in subscriptions:
                return self.error(12, "Invalid subscription id")
            events, subscriptions[query["id"]]["events"] = subscriptions[query["id"]]["events"], []
        log("  pull -> %s" % json.dumps(events))
        self.result({"events": events})

    def do_POST_api_log_unsubscribe(self, query, body):
        with lock:
            if subscriptions.pop(query.get("id"), None) is None:
                return self.error(12, "Invalid subscription id")
            lock.notify_all()
        self.result()

    def do_POST_api_io_ctrl(self, query, body):
        if query.get("port") not in outputs or query.get("action") not in ("on", "off"):
            return self.error(13, "Invalid port or action")
        outputs[query["port"]] = query["action"]
        log("  output %s %s" % (query["port"], query["action"]))
        self.result()

    def do_POST_api_automation_trigger(self, query, body):
        action = {"Unlock": "door unlocked", "Deny": "access denied (red light)"}.get(query.get("triggerId"))
        if action is None:
            return self.error(14, "Unknown trigger")
        log("  automation %s: %s" % (query["triggerId"], action))
        self.result()

    def do_GET_api_config(self, query, body):
        self.answer(200, config, "application/xml")

    def do_PUT_api_config(self, query, body):
        global config
        part = re.search(rb'name="blob-cfg"[^\r]*\r\n(?:[^\r]+\r\n)*\r\n(.*?)\r\n--', body, re.S)
        try:
            new = ET.fromstring(part.group(1))
        except Exception as e:
            return self.error(15, "Invalid configuration: %s" % e)
        if new.get("Version") != ET.fromstring(config).get("Version"):
            return self.error(15, "Configuration version mismatch")
        config = part.group(1).decode()
        users = [(u.findtext("Name"), [c.text for c in u.iter("Card")]) for u in new.iter("User")]
        log("  configuration written: users %s, profiles %s" % (users, [p.findtext("Name") for p in new.iter("Profile")]))
        self.result()

    def do_POST_stand_in_card(self, query, body):
        uid = body.decode().strip().upper()
        with lock:
            event = {"id": str(next_event[0]), "event": "CardEntered", "utcTime": int(time.time()),
                     "params": {"uid": uid, "direction": "in", "reader": "internal", "valid": uid in cards()}}
            next_event[0] += 1
            for subscription in subscriptions.values():
                if "CardEntered" in subscription["filter"]:
                    subscription["events"].append(event)
            lock.notify_all()
        log("  card %s read, valid=%s" % (uid, event["params"]["valid"]))
        self.answer(200, json.dumps(event))

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def do_PUT(self):
        self.handle_any("PUT")


os.makedirs(args.dir, exist_ok=True)
cert, key = os.path.join(args.dir, "unit.crt"), os.path.join(args.dir, "unit.key")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=127.0.0.1",
                "-keyout", key, "-out", cert], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
log("access unit on https://127.0.0.1:%d/api (user %s)" % (args.port, args.user))
server.serve_forever()
