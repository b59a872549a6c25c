#!/usr/bin/env python3
"""Container registry replacement (stand-in for auth.docker.io and registry.hub.docker.com).

Serves the parts of the Docker Registry HTTP API v2 that the Docker part (021) calls, from a local
folder of images laid out as ROOT/<repository>/<tag>/<layer>.tar.gz (or .tar, gzipped when served),
layers sorted by file name, base layer first:
  GET  /token?service=...&scope=repository:<name>:pull  -> a bearer token for that repository
  GET  /v2/<name>/manifests/<tag>                        -> an image manifest, schema 1 (fsLayers[].blobSum)
  HEAD /v2/<name>/blobs/<digest>, GET the same           -> a layer blob (gzipped tar)
Manifest and blob requests need a token issued for the repository (401 otherwise).

Run:  python3 stubs/registry/registry.py --root DIR [--host 127.0.0.1] [--port 0]
It prints "listening on http://HOST:PORT" once it accepts requests. Point the code at it with the
settings DockerhubAuthUrl and DockerhubRegistryUrl (environment variables) set to that address.
"""
import argparse
import gzip
import hashlib
import json
import os
import re
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

MANIFEST_PATH = re.compile(r"^/v2/(?P<name>.+)/manifests/(?P<reference>[^/]+)$")
BLOB_PATH = re.compile(r"^/v2/(?P<name>.+)/blobs/(?P<digest>[^/]+)$")


class Images:
    """Images of the root folder, read on each request so that tests can add images while it runs."""

    def __init__(self, root):
        self.root = root

    def layers(self, name, tag):
        folder = os.path.join(self.root, name, tag)
        if not os.path.isdir(folder) or ".." in name.split("/") or ".." == tag:
            return None
        blobs = []
        for file_name in sorted(os.listdir(folder)):
            path = os.path.join(folder, file_name)
            if file_name.endswith(".tar.gz") or file_name.endswith(".tgz"):
                with open(path, "rb") as f:
                    blobs.append(f.read())
            elif file_name.endswith(".tar"):
                with open(path, "rb") as f:
                    blobs.append(gzip.compress(f.read(), mtime=0))
        return [("sha256:" + hashlib.sha256(blob).hexdigest(), blob) for blob in blobs]


class Handler(BaseHTTPRequestHandler):
    server_version = "registry-replacement/1.0"
    tokens = {}  # token -> repository name

    def do_GET(self):
        self.handle_request(send_body=True)

    def do_HEAD(self):
        self.handle_request(send_body=False)

    def handle_request(self, send_body):
        url = urlparse(self.path)
        if url.path == "/token":
            return self.token(parse_qs(url.query), send_body)
        match = MANIFEST_PATH.match(url.path)
        if match:
            return self.manifest(match["name"], match["reference"], send_body)
        match = BLOB_PATH.match(url.path)
        if match:
            return self.blob(match["name"], match["digest"], send_body)
        self.error(404, "NOT_FOUND", "unknown path", send_body)

    def token(self, query, send_body):
        scope = query.get("scope", [""])[0]
        parts = scope.split(":")
        if len(parts) != 3 or parts[0] != "repository" or "pull" not in parts[2].split(","):
            return self.error(400, "INVALID_SCOPE", f"invalid scope: {scope}", send_body)
        token = secrets.token_hex(16)
        Handler.tokens[token] = parts[1]
        self.send_json(200, {"token": token, "access_token": token, "expires_in": 300}, send_body)

    def authorized(self, name, send_body):
        header = self.headers.get("Authorization", "")
        token = header[len("Bearer "):] if header.startswith("Bearer ") else None
        if token is not None and Handler.tokens.get(token) == name:
            return True
        realm = f"http://{self.headers.get('Host', '')}/token"
        self.error(401, "UNAUTHORIZED", "authentication required", send_body,
                   {"WWW-Authenticate": f'Bearer realm="{realm}",service="registry.docker.io",'
                                        f'scope="repository:{name}:pull"'})
        return False

    def manifest(self, name, reference, send_body):
        if not self.authorized(name, send_body):
            return
        layers = self.server.images.layers(name, reference)
        if layers is None:
            return self.error(404, "MANIFEST_UNKNOWN", f"manifest unknown: {name}:{reference}", send_body)
        # Schema 1 lists the layers newest first, each with its v1 history entry.
        ids = [hashlib.sha256(digest.encode()).hexdigest() for digest, _ in layers]
        history = []
        for index, layer_id in enumerate(ids):
            entry = {"id": layer_id, "created": "2023-11-14T22:13:20Z"}
            if index > 0:
                entry["parent"] = ids[index - 1]
            history.append({"v1Compatibility": json.dumps(entry)})
        manifest = {
            "schemaVersion": 1,
            "name": name,
            "tag": reference,
            "architecture": "amd64",
            "fsLayers": [{"blobSum": digest} for digest, _ in reversed(layers)],
            "history": list(reversed(history)),
        }
        body = json.dumps(manifest, indent=3).encode()
        self.send(200, body, "application/vnd.docker.distribution.manifest.v1+json", send_body,
                  {"Docker-Content-Digest": "sha256:" + hashlib.sha256(body).hexdigest()})

    def blob(self, name, digest, send_body):
        if not self.authorized(name, send_body):
            return
        tag_folder = os.path.join(self.server.images.root, name)
        tags = sorted(os.listdir(tag_folder)) if os.path.isdir(tag_folder) else []
        for tag in tags:
            for layer_digest, blob in self.server.images.layers(name, tag) or []:
                if layer_digest == digest:
                    return self.send(200, blob, "application/octet-stream", send_body,
                                     {"Docker-Content-Digest": digest})
        self.error(404, "BLOB_UNKNOWN", f"blob unknown: {digest}", send_body)

    def error(self, status, code, message, send_body, headers=None):
        self.send_json(status, {"errors": [{"code": code, "message": message}]}, send_body, headers)

    def send_json(self, status, document, send_body, headers=None):
        self.send(status, json.dumps(document).encode(), "application/json", send_body, headers)

    def send(self, status, body, content_type, send_body, headers=None):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Docker-Distribution-Api-Version", "registry/2.0")
        for key, value in (headers or {}).items():
            self.send_header(key, value)
        self.end_headers()
        if send_body:
            self.wfile.write(body)

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), format % args))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--root", required=True, help="folder of images: <repository>/<tag>/<layer>.tar.gz")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=0, help="0 picks a free port")
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.images = Images(os.path.abspath(args.root))
    print(f"listening on http://{args.host}:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
