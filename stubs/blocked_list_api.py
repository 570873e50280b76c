"""Stand-in for the central blocked-list API (AppLocker sync).
Usage: python3 stubs/blocked_list_api.py PORT API_KEY LIST.json
GET answers the JSON file, read on each request, when X-Api-Key matches; 401 otherwise."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, api_key, list_path = int(sys.argv[1]), sys.argv[2], sys.argv[3]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.headers.get("X-Api-Key") != api_key:
            self.send_response(401)
            self.end_headers()
            return
        with open(list_path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
