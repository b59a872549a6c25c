#!/usr/bin/env python3
"""Scan-results service replacement (stand-in for the maker's scan-results service), for the
SourceResolver's ScanResultsClient (033).

Keeps the evidences of each scan in memory, as they are posted, and answers from what it holds:
  POST /api/scans/<scanId>/<kind>   kind = manifests | fingerprints | warnings | dependencies;
                                    the body is a JSON list, it replaces the scan's list of that kind
  POST /api/scans/<targetId>/copy   body {"sourceScanId": "<scanId>"}: copies the source scan's
                                    manifests, warnings and dependencies to the target scan (a delta
                                    scan posts its own fingerprints); 404 when the source scan has
                                    no evidences
  GET  /api/scans/<scanId>/<kind>   the list held for that scan and kind ([] when none), to read
                                    what was stored

Run:  python3 stubs/scan-results/scan_results.py [--host 127.0.0.1] [--port 0]
It prints "listening on http://HOST:PORT/" once it accepts requests. Point the client at it with the
setting ScanResultsServiceUrl (environment variable) set to that address.
"""
import argparse
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlparse

KINDS = ("manifests", "fingerprints", "warnings", "dependencies")
COPIED_KINDS = ("manifests", "warnings", "dependencies")


class Store:
    def __init__(self):
        self.lock = threading.Lock()
        self.scans = {}

    def put(self, scan_id, kind, items):
        with self.lock:
            self.scans.setdefault(scan_id, {})[kind] = items

    def copy(self, source_id, target_id):
        with self.lock:
            source = self.scans.get(source_id)
            if not source:
                return None
            target = self.scans.setdefault(target_id, {})
            copied = {}
            for kind in COPIED_KINDS:
                if kind in source:
                    target[kind] = json.loads(json.dumps(source[kind]))
                    copied[kind] = len(target[kind])
            return copied

    def get(self, scan_id):
        with self.lock:
            return json.loads(json.dumps(self.scans.get(scan_id))) if scan_id in self.scans else None


def make_handler(store):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, fmt, *args):
            sys.stderr.write("scan-results: " + (fmt % args) + "\n")

        def _parts(self):
            parts = [unquote(p) for p in urlparse(self.path).path.split("/") if p]
            if len(parts) < 3 or parts[0] != "api" or parts[1] != "scans":
                return None
            return [p.lower() for p in parts[2:]]

        def _send(self, status, body):
            data = json.dumps(body).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def _body(self):
            if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
                raw = b""
                while True:
                    size = int(self.rfile.readline().split(b";")[0].strip(), 16)
                    chunk = self.rfile.read(size + 2)[:size]
                    if size == 0:
                        break
                    raw += chunk
            else:
                length = int(self.headers.get("Content-Length") or 0)
                raw = self.rfile.read(length) if length else b""
            return json.loads(raw) if raw else None

        def do_POST(self):
            parts = self._parts()
            try:
                body = self._body()
            except ValueError:
                return self._send(400, {"message": "The body is not JSON"})
            if parts is None or len(parts) != 2:
                return self._send(404, {"message": "Not Found"})
            scan_id, action = parts
            if action in KINDS:
                if not isinstance(body, list):
                    return self._send(400, {"message": "The body must be a JSON list"})
                store.put(scan_id, action, body)
                return self._send(200, {"scanId": scan_id, "kind": action, "count": len(body)})
            if action == "copy":
                source = next((v for k, v in (body or {}).items() if k.lower() == "sourcescanid"), None)
                if not source:
                    return self._send(400, {"message": "sourceScanId is missing"})
                copied = store.copy(str(source).lower(), scan_id)
                if copied is None:
                    return self._send(404, {"message": f"No evidences of scan {source}"})
                return self._send(200, {"sourceScanId": source, "targetScanId": scan_id, "copied": copied})
            return self._send(404, {"message": "Not Found"})

        def do_GET(self):
            parts = self._parts()
            if parts is None or len(parts) != 2 or parts[1] not in KINDS:
                return self._send(404, {"message": "Not Found"})
            return self._send(200, (store.get(parts[0]) or {}).get(parts[1], []))

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Scan-results service replacement")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=0)
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), make_handler(Store()))
    host, port = server.server_address[:2]
    print(f"listening on http://{host}:{port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
