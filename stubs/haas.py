#!/usr/bin/env python3
"""Stand-in for a Haas control's machine-data-collection port (a device): a plain TCP server.

It answers ?Q100, ?Q104 and ?Q500 from a state file of key=value lines (serial, mode, status,
program, parts), read again on every query, so editing the file while the client runs changes what
the collector sees. Replies are framed by STX and ETB, then CR LF and a '>' prompt; any other
query gets INVALID COMMAND.
Usage: haas.py PORT STATE_FILE
"""
import socketserver
import sys


def read_state():
    state = {}
    with open(sys.argv[2]) as f:
        for line in f:
            key, eq, value = line.partition("=")
            if eq:
                state[key.strip()] = value.strip()
    return state


def reply(query):
    s = read_state()
    if query == "?Q100":
        return "SERIAL NUMBER, " + s.get("serial", "0")
    if query == "?Q104":
        return "MODE, (" + s.get("mode", "MEM") + ")"
    if query == "?Q500":
        if s.get("status") == "BUSY":
            return "STATUS, BUSY"
        return "PROGRAM, %s, %s, PARTS, %s" % (s.get("program", "O00000"), s.get("status", "IDLE"), s.get("parts", "0"))
    return "INVALID COMMAND"


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            self.wfile.write(b"\x02" + reply(line.decode("ascii", "replace").strip()).encode() + b"\x17\r\n>")


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
