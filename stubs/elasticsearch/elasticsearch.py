#!/usr/bin/env python3
"""Elasticsearch replacement (stand-in for an Elasticsearch 7 cluster), for the SourceResolver's
scan-time prediction (033: ScaElasticClient with NEST, PredictScanTimeService).

Holds JSON documents in memory, per index, and answers the calls NEST makes for them:
  GET  /                              cluster information (NEST's product check before first use)
  POST /<index>/_doc[/<id>]           indexes one document (PUT with an id too), as the metrics
                                      pipeline does
  GET|POST /<pattern>/_search         searches the indices matching the pattern (comma separated,
                                      * wildcards): query (bool with filter / must / must_not,
                                      match_phrase, range on numbers and dates), sort, size
Fields are looked up by their dotted path through nested objects (or as a literal dotted key).
match_phrase compares lower-cased word tokens, as the standard analyzer does. Every answer
carries "X-Elastic-Product: Elasticsearch". With --user and --password, requests must carry those
credentials (basic authentication).

Run:  python3 stubs/elasticsearch/elasticsearch.py [--host 127.0.0.1] [--port 0]
                 [--user U --password P]
It prints "listening on http://HOST:PORT/" once it accepts requests. Point the client at it with
ElasticHost (and ElasticUsername / ElasticPassword).
"""
import argparse
import base64
import fnmatch
import itertools
import json
import re
import sys
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse

MISSING = object()


class Indices:
    def __init__(self):
        self.lock = threading.Lock()
        self.documents = {}  # index -> {id: source}
        self.ids = itertools.count(1)

    def put(self, index, source, doc_id=None):
        with self.lock:
            doc_id = str(doc_id) if doc_id else str(next(self.ids))
            self.documents.setdefault(index, {})[doc_id] = source
            return doc_id

    def matching(self, pattern):
        patterns = [p for p in pattern.split(",") if p]
        with self.lock:
            return [(index, doc_id, source)
                    for index, documents in sorted(self.documents.items())
                    if pattern in ("_all", "*") or any(fnmatch.fnmatchcase(index, p) for p in patterns)
                    for doc_id, source in documents.items()]


def field_value(source, path):
    if isinstance(source, dict) and path in source:
        return source[path]
    head, _, rest = path.partition(".")
    if rest and isinstance(source, dict) and head in source:
        return field_value(source[head], rest)
    return MISSING


def values_of(source, path):
    value = field_value(source, path)
    if value is MISSING or value is None:
        return []
    return value if isinstance(value, list) else [value]


def tokens(value):
    return re.findall(r"\w+", str(value).lower())


def parse_date(value):
    if not isinstance(value, str):
        return None
    text = value.strip().replace("Z", "+00:00")
    text = re.sub(r"(\.\d{6})\d+", r"\1", text)
    try:
        parsed = datetime.fromisoformat(text)
    except ValueError:
        return None
    return parsed if parsed.tzinfo else parsed.replace(tzinfo=timezone.utc)


def comparable(value):
    date = parse_date(value)
    if date is not None:
        return ("date", date)
    try:
        return ("number", float(value))
    except (TypeError, ValueError):
        return ("text", str(value))


def compare(left, right):
    a, b = comparable(left), comparable(right)
    if a[0] != b[0]:
        return None
    return (a[1] > b[1]) - (a[1] < b[1])


def query_argument(spec):
    field, argument = next(iter(spec.items()))
    return field, argument.get("query") if isinstance(argument, dict) else argument


def matches(query, source):
    if not query:
        return True
    kind, spec = next(iter(query.items()))
    if kind == "bool":
        def clauses(name):
            value = spec.get(name) or []
            return value if isinstance(value, list) else [value]
        return (all(matches(q, source) for q in clauses("must") + clauses("filter"))
                and not any(matches(q, source) for q in clauses("must_not")))
    if kind == "match_phrase":
        field, phrase = query_argument(spec)
        wanted = tokens(phrase)
        for value in values_of(source, field):
            have = tokens(value)
            if any(have[i:i + len(wanted)] == wanted for i in range(len(have) - len(wanted) + 1)):
                return True
        return False
    if kind == "range":
        field, bounds = next(iter(spec.items()))
        checks = {"gte": lambda c: c >= 0, "gt": lambda c: c > 0, "lte": lambda c: c <= 0, "lt": lambda c: c < 0}
        for value in values_of(source, field):
            results = [(compare(value, bounds[name]), check) for name, check in checks.items() if name in bounds]
            if all(result is not None and check(result) for result, check in results):
                return True
        return False
    raise ValueError(f"query [{kind}] is not supported")


def sort_hits(hits, sort):
    if not sort:
        return hits, False
    if not isinstance(sort, list):
        sort = [sort]
    for entry in reversed(sort):
        if isinstance(entry, str):
            field, order = entry, "asc"
        else:
            field, options = next(iter(entry.items()))
            order = options.get("order", "asc") if isinstance(options, dict) else options
        if field == "_score":
            continue
        present = [h for h in hits if values_of(h[2], field)]
        absent = [h for h in hits if not values_of(h[2], field)]
        present.sort(key=lambda h: comparable(values_of(h[2], field)[0])[1], reverse=order == "desc")
        hits = present + absent
    return hits, True


def make_handler(indices, credentials):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, fmt, *args):
            sys.stderr.write("elasticsearch: " + (fmt % args) + "\n")

        def _send(self, status, body):
            data = json.dumps(body).encode("utf-8")
            self.send_response(status)
            self.send_header("X-Elastic-Product", "Elasticsearch")
            self.send_header("Content-Type", "application/json; charset=UTF-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            if self.command != "HEAD":
                self.wfile.write(data)

        def _error(self, status, kind, reason):
            self._send(status, {"error": {"type": kind, "reason": reason}, "status": status})

        def _raw_body(self):
            if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
                raw = b""
                while True:
                    size = int(self.rfile.readline().split(b";")[0].strip(), 16)
                    chunk = self.rfile.read(size + 2)[:size]
                    if size == 0:
                        return raw.decode("utf-8")
                    raw += chunk
            length = int(self.headers.get("Content-Length") or 0)
            return self.rfile.read(length).decode("utf-8") if length else ""

        def _authorized(self):
            if credentials is None:
                return True
            header = self.headers.get("Authorization", "")
            expected = "Basic " + base64.b64encode(f"{credentials[0]}:{credentials[1]}".encode()).decode()
            return header == expected

        def _handle(self):
            if not self._authorized():
                return self._error(401, "security_exception", "missing or wrong authentication credentials")
            url = urlparse(self.path)
            parts = [unquote(p) for p in url.path.split("/") if p]
            body = self._raw_body()
            try:
                if not parts and self.command in ("GET", "HEAD"):
                    return self._send(200, {
                        "name": "stub", "cluster_name": "stub", "cluster_uuid": "stub",
                        "version": {"number": "7.17.0", "build_flavor": "default", "build_type": "stub",
                                    "lucene_version": "8.11.1", "minimum_wire_compatibility_version": "6.8.0",
                                    "minimum_index_compatibility_version": "6.0.0-beta1"},
                        "tagline": "You Know, for Search"})
                if len(parts) == 2 and parts[1] == "_search":
                    return self._search(parts[0], json.loads(body) if body.strip() else {}, parse_qs(url.query))
                if len(parts) in (2, 3) and parts[1] == "_doc" and self.command in ("POST", "PUT"):
                    doc_id = indices.put(parts[0], json.loads(body), parts[2] if len(parts) == 3 else None)
                    return self._send(201, {"_index": parts[0], "_id": doc_id, "result": "created"})
            except ValueError as error:
                return self._error(400, "parsing_exception", str(error))
            return self._error(404, "not_found", f"no handler for {self.command} {url.path}")

        def _search(self, pattern, request, query_string):
            candidates = [h for h in indices.matching(pattern) if matches(request.get("query"), h[2])]
            hits, sorted_ = sort_hits(candidates, request.get("sort"))
            size = int(request.get("size", query_string.get("size", [10])[0]))
            page = hits[:size]
            sort_fields = request.get("sort") or []
            sort_fields = sort_fields if isinstance(sort_fields, list) else [sort_fields]

            def hit(index, doc_id, source):
                result = {"_index": index, "_type": "_doc", "_id": doc_id,
                          "_score": None if sorted_ else 1.0, "_source": source}
                if sorted_:
                    names = [s if isinstance(s, str) else next(iter(s)) for s in sort_fields]
                    result["sort"] = [(values_of(source, n) or [None])[0] for n in names]
                return result

            self._send(200, {
                "took": 0, "timed_out": False,
                "_shards": {"total": 1, "successful": 1, "skipped": 0, "failed": 0},
                "hits": {"total": {"value": len(hits), "relation": "eq"},
                         "max_score": None if sorted_ else (1.0 if hits else None),
                         "hits": [hit(*h) for h in page]}})

        do_GET = do_POST = do_PUT = do_HEAD = _handle

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Elasticsearch replacement")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--user")
    parser.add_argument("--password")
    args = parser.parse_args()
    indices = Indices()
    credentials = (args.user, args.password) if args.user is not None else None
    server = ThreadingHTTPServer((args.host, args.port), make_handler(indices, credentials))
    host, port = server.server_address[:2]
    print(f"listening on http://{host}:{port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
