#!/usr/bin/env python3
"""Stand-in for the monitoring server's HTTP API: a small working replacement on a loopback port.

The client names its server by a fixed host name, so it reaches this one through http_proxy: the
request line carries the full URL, and requests are routed by the end of the path.
  POST .../installation/settings  {"Installation": n}: installation 0 gets a new 12-digit number;
      the answer carries the machines from the machines file (read again on every request).
  POST .../data/submit  an action: appended to received.log and answered {"result": true,
      "changed": c}, c saying whether the machines file changed after that installation's last
      settings download. A body that is not an action gets a 400.
State (numbers given out, last download per installation) is kept in server-state.json.
Usage: monserver.py PORT [MACHINES_FILE]   (files are in the working folder)
"""
import json
import os
import random
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse

STATE = "server-state.json"
RECEIVED = "received.log"
ACTION_FIELDS = {"Counter", "Installation", "Maskinnr", "Handelse", "Typ", "Tid", "Kod", "Program", "Text"}
machines_file = sys.argv[2] if len(sys.argv) > 2 else "machines.json"


def load_state():
    if os.path.exists(STATE):
        with open(STATE) as f:
            return json.load(f)
    return {"issued": [], "downloads": {}}


def save_state(state):
    with open(STATE, "w") as f:
        json.dump(state, f, indent=1)


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        path = urlparse(self.path).path
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"null")
        except ValueError:
            body = None
        if path.endswith("/installation/settings") and isinstance(body, dict):
            self.settings(body)
        elif path.endswith("/data/submit") and isinstance(body, dict) and ACTION_FIELDS <= body.keys():
            self.submit(body)
        elif path.endswith("/installation/settings") or path.endswith("/data/submit"):
            self.answer(400, {"error": "bad request"})
        else:
            self.answer(404, {"error": "not found"})

    def settings(self, body):
        state = load_state()
        installation = int(body.get("Installation") or 0)
        if installation == 0:
            while installation == 0 or installation in state["issued"]:
                installation = random.randint(10 ** 11, 10 ** 12 - 1)
            state["issued"].append(installation)
        state["downloads"][str(installation)] = time.time()
        save_state(state)
        with open(machines_file) as f:
            machines = json.load(f)
        self.answer(200, {"Installation": installation, "MachineSettings": machines})

    def submit(self, action):
        with open(RECEIVED, "a") as f:
            f.write(json.dumps(action) + "\n")
        downloaded = load_state()["downloads"].get(str(action["Installation"]))
        changed = downloaded is not None and os.path.getmtime(machines_file) > downloaded
        self.answer(200, {"result": True, "changed": changed})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
