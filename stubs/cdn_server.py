#!/usr/bin/env python3
"""STAND-IN for the launcher's CDN and for the Sentry-compatible endpoint of its fault reports.

Serves a folder built by make_cdn.py over HTTP on localhost (GET), and accepts envelope POSTs
at /api/<project>/envelope/, keeping each one as <folder>/_envelopes/<n>-p<project>.envelope so
a run can read what was sent.

    python3 stubs/cdn_server.py FOLDER [PORT]      (PORT defaults to 8765)
"""
import functools
import http.server
import os
import re
import sys
import threading

lock = threading.Lock()


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        m = re.match(r"^/(?:.*/)?api/(\w+)/envelope/", self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not m:
            self.send_error(404)
            return
        folder = os.path.join(self.directory, "_envelopes")
        with lock:
            os.makedirs(folder, exist_ok=True)
            n = len(os.listdir(folder)) + 1
            with open(os.path.join(folder, "%03d-p%s.envelope" % (n, m.group(1))), "wb") as f:
                f.write(body)
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(b'{"id":"ok"}')

    def log_message(self, fmt, *args):
        sys.stderr.write("cdn: " + (fmt % args) + "\n")


def main():
    folder = os.path.abspath(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
    server = http.server.ThreadingHTTPServer(("localhost", port), functools.partial(Handler, directory=folder))
    print("stand-in CDN on http://localhost:%d/ serving %s" % (port, folder), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
