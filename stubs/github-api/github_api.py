#!/usr/bin/env python3
"""GitHub REST API replacement (stand-in for api.github.com), for the Carthage part (023).

Serves the calls that CarthageGithubPackageService makes through Octokit, from a folder of git
repositories laid out as ROOT/<owner>/<repo> (each a git repository, bare or with a work tree):
  GET /repos/<owner>/<repo>                         -> the repository (id, name, default_branch)
  GET /repositories/<id>/tags                       -> the tags, with the commit each points at
  GET /repositories/<id>/branches                   -> the branches
  GET /repositories/<id>/releases                   -> the releases: one per annotated tag,
                                                       published at the tag's date
  GET /repositories/<id>/contents[/<path>]?ref=REF  -> the listing of a folder at REF
  GET /repos/<owner>/<repo>/contents/<path>?ref=REF -> a file at REF (raw with the raw media type)
The same paths are served under /repos/<owner>/<repo>/... and /repositories/<id>/..., and under
an /api/v3 prefix (GitHub Enterprise form). A repository's id is the CRC-32 of "owner/repo".
The git data is read on each request, so tests may change the repositories while it runs.
Anything else answers 404 with GitHub's {"message": "Not Found"}.

Run:  python3 stubs/github-api/github_api.py --root DIR [--host 127.0.0.1] [--port 0]
It prints "listening on http://HOST:PORT/" once it accepts requests. Point the clients at it
with the setting GithubApiUrl (environment variable) set to that address.
"""
import argparse
import base64
import json
import os
import subprocess
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse


class Repositories:
    def __init__(self, root):
        self.root = root

    def find(self, owner, name):
        if ".." in (owner, name):
            return None
        path = os.path.join(self.root, owner, name)
        return (owner, name, path) if os.path.isdir(path) else None

    def by_id(self, repository_id):
        for owner in sorted(os.listdir(self.root)):
            if not os.path.isdir(os.path.join(self.root, owner)):
                continue
            for name in sorted(os.listdir(os.path.join(self.root, owner))):
                if str(repository_id_of(owner, name)) == repository_id:
                    return self.find(owner, name)
        return None


def repository_id_of(owner, name):
    return zlib.crc32(f"{owner}/{name}".encode())


def git(path, *args):
    result = subprocess.run(["git", "-C", path, *args], capture_output=True)
    return result.stdout if result.returncode == 0 else None


def lines(path, *args):
    output = git(path, *args)
    return [] if output is None else [line.split("\t") for line in output.decode().splitlines() if line]


def default_branch(path):
    output = git(path, "symbolic-ref", "--short", "HEAD")
    return output.decode().strip() if output else "master"


def commit_of(sha, base):
    return {"sha": sha, "url": f"{base}/commits/{sha}"}


def repository(owner, name, path, api):
    return {"id": repository_id_of(owner, name), "name": name, "full_name": f"{owner}/{name}",
            "owner": {"login": owner}, "private": False, "default_branch": default_branch(path),
            "url": f"{api}repos/{owner}/{name}", "html_url": f"https://github.com/{owner}/{name}"}


def tags(path, base):
    refs = lines(path, "for-each-ref", "refs/tags",
                 "--format=%(refname:short)\t%(if)%(*objectname)%(then)%(*objectname)%(else)%(objectname)%(end)")
    return [{"name": tag, "commit": commit_of(sha, base)} for tag, sha in refs]


def branches(path, base):
    refs = lines(path, "for-each-ref", "refs/heads", "--format=%(refname:short)\t%(objectname)")
    return [{"name": branch, "commit": commit_of(sha, base), "protected": False} for branch, sha in refs]


def releases(path, base):
    refs = lines(path, "for-each-ref", "refs/tags",
                 "--format=%(refname:short)\t%(objecttype)\t%(creatordate:iso-strict)\t%(objectname)")
    return [{"id": zlib.crc32(sha.encode()), "tag_name": tag, "name": tag, "draft": False, "prerelease": False,
             "created_at": date, "published_at": date, "url": f"{base}/releases/{tag}", "assets": []}
            for tag, kind, date, sha in refs if kind == "tag"]


def contents(path, base, content_path, ref, raw):
    """A folder listing, or a file (raw bytes or its JSON with base64 content); None if absent."""
    tree = f"{ref}:{content_path}" if content_path else f"{ref}:"
    kind = git(path, "cat-file", "-t", tree)
    if kind is None:
        return None
    if kind.strip() == b"blob":
        data = git(path, "cat-file", "blob", tree)
        if raw:
            return data
        entry = content_entry(base, content_path, "file", git(path, "rev-parse", tree).decode().strip(), len(data))
        return dict(entry, encoding="base64", content=base64.b64encode(data).decode())
    listing = []
    for mode_type_sha, entry_name in lines(path, "ls-tree", "-l", tree):
        _, kind, sha, size = mode_type_sha.split()
        entry_path = f"{content_path.rstrip('/')}/{entry_name}" if content_path else entry_name
        entry_type = {"blob": "file", "tree": "dir", "commit": "submodule"}.get(kind, "file")
        listing.append(content_entry(base, entry_path, entry_type, sha, 0 if size == "-" else int(size)))
    return listing


def content_entry(base, entry_path, entry_type, sha, size):
    return {"name": entry_path.rsplit("/", 1)[-1], "path": entry_path, "type": entry_type, "sha": sha, "size": size,
            "url": f"{base}/contents/{entry_path}"}


class Handler(BaseHTTPRequestHandler):
    server_version = "github-api-replacement/1.0"
    repositories = None

    def do_GET(self):
        url = urlparse(self.path)
        parts = [unquote(part) for part in url.path.split("/") if part]
        if parts[:2] == ["api", "v3"]:
            parts = parts[2:]
        query = parse_qs(url.query)
        api = f"http://{self.headers.get('Host')}/"

        if len(parts) >= 3 and parts[0] == "repos":
            found = self.repositories.find(parts[1], parts[2])
            rest = parts[3:]
        elif len(parts) >= 2 and parts[0] == "repositories":
            found = self.repositories.by_id(parts[1])
            rest = parts[2:]
        else:
            return self.not_found()
        if found is None:
            return self.not_found()

        owner, name, path = found
        base = f"{api}repos/{owner}/{name}"
        if not rest:
            return self.send_json(repository(owner, name, path, api))
        if rest == ["tags"]:
            return self.send_json(tags(path, base))
        if rest == ["branches"]:
            return self.send_json(branches(path, base))
        if rest == ["releases"]:
            return self.send_json(releases(path, base))
        if rest[0] == "contents":
            ref = query.get("ref", [default_branch(path)])[0]
            raw = "raw" in (self.headers.get("Accept") or "")
            result = contents(path, base, "/".join(rest[1:]), ref, raw)
            if result is None:
                return self.not_found()
            if isinstance(result, bytes):
                return self.send_body(result, "application/vnd.github.v3.raw")
            return self.send_json(result)
        return self.not_found()

    def not_found(self):
        self.send_json({"message": "Not Found", "documentation_url": "https://docs.github.com/rest"}, 404)

    def send_json(self, value, status=200):
        self.send_body(json.dumps(value).encode(), "application/json; charset=utf-8", status)

    def send_body(self, body, content_type, status=200):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        if os.environ.get("GITHUB_API_STUB_LOG"):
            sys.stderr.write("%s\n" % (format % args))


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--root", required=True)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=0)
    args = parser.parse_args()

    Handler.repositories = Repositories(os.path.abspath(args.root))
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print(f"listening on http://{args.host}:{server.server_port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
