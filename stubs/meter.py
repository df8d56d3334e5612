#!/usr/bin/env python3
"""Stand-in for the P1 meter: answers GET /api/v1/data with the JSON of a readings file, read anew
on each request, and 404 on any other path. Usage: meter.py ADDRESS PORT READINGS_FILE"""
import http.server, sys

address, port, readings = sys.argv[1], int(sys.argv[2]), sys.argv[3]


class Meter(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/api/v1/data":
            self.send_error(404)
            return
        with open(readings, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


http.server.ThreadingHTTPServer((address, port), Meter).serve_forever()
