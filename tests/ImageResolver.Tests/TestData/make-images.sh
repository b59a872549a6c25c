#!/usr/bin/env bash
# Test data of tests/ImageResolver.Tests: builds the small images that the registry replacement
# (stubs/registry) and the stand-in docker (stubs/docker) serve, as images/<repository>/<tag>/NN.tar.gz
# (one gzipped layer tarball each, base layer first). Needs Debian's rpm and db5.3-util packages for the
# two RPM databases. The output is committed; run this only to make it again.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT

# RPM packages with no files, installed into an rpm database (SQLite, rpm's default backend).
for spec in "tzdata 2023c 1.el9 0" "openssl-libs 3.0.7 16.el9 1" "zlib 1.2.11 40.el9 0"; do
  set -- $spec
  {
    echo "Name: $1"; echo "Version: $2"; echo "Release: $3"
    [ "$4" != 0 ] && echo "Epoch: $4"
    printf 'Summary: test package %s\nLicense: MIT\nBuildArch: x86_64\n%%description\nTest package.\n%%files\n' "$1"
  } > "$work/$1.spec"
  rpmbuild -bb --quiet --define "_topdir $work/top" --define "_build_id_links none" "$work/$1.spec"
done
rpm --dbpath "$work/sqlite" --initdb
rpm --dbpath "$work/sqlite" -i --justdb --nodeps --noscripts --ignorearch "$work"/top/RPMS/*/*.rpm 2>/dev/null
sqlite3 "$work/sqlite/rpmdb.sqlite" 'PRAGMA journal_mode=DELETE; VACUUM;' >/dev/null

# The same headers in a Berkeley DB hash database, as rpm's older Packages file (key: package number,
# little-endian; value: the header blob).
python3 - "$work" <<'PY'
import sqlite3, struct, sys
work = sys.argv[1]
rows = sqlite3.connect(f"{work}/sqlite/rpmdb.sqlite").execute("SELECT hnum, blob FROM Packages").fetchall()
with open(f"{work}/packages.dump", "w") as dump:
    dump.write("VERSION=3\nformat=bytevalue\ntype=hash\ndb_pagesize=4096\nHEADER=END\n")
    for hnum, blob in rows:
        dump.write(f" {struct.pack('<I', hnum).hex()}\n {bytes(blob).hex()}\n")
    dump.write("DATA=END\n")
PY
db5.3_load -f "$work/packages.dump" "$work/Packages"

python3 - "$here/images" "$work" <<'PY'
import gzip, io, os, shutil, sys, tarfile
out, work = sys.argv[1], sys.argv[2]

def os_release(name, id_, version):
    return f'NAME="{name}"\nID={id_}\nVERSION_ID="{version}"\nPRETTY_NAME="{name} {version}"\n'.encode()

def dpkg(packages):
    return "".join(f"Package: {p}\nStatus: install ok installed\nArchitecture: amd64\nVersion: {v}\n\n"
                   for p, v in packages).encode()

def apk(packages):
    return "".join(f"C:Q1{p}=\nP:{p}\nV:{v}\nA:x86_64\n\n" for p, v in packages).encode()

def layer(path, files):
    data = io.BytesIO()
    with tarfile.open(fileobj=data, mode="w", format=tarfile.GNU_FORMAT) as tar:
        for name, content in files.items():
            info = tarfile.TarInfo(name)
            info.size, info.mtime, info.mode = len(content), 1700000000, 0o644
            tar.addfile(info, io.BytesIO(content))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f, gzip.GzipFile(fileobj=f, mode="wb", mtime=0, filename="") as gz:
        gz.write(data.getvalue())

shutil.rmtree(out, ignore_errors=True)
base = [("base-files", "12.4+deb12u5"), ("libc6", "2.36-9+deb12u4"), ("zlib1g", "1:1.2.13.dfsg-1")]
layer(f"{out}/library/debian/12/01.tar.gz", {
    "etc/os-release": os_release("Debian GNU/Linux", "debian", "12"), "var/lib/dpkg/status": dpkg(base)})
layer(f"{out}/library/debian/12/02.tar.gz", {
    "etc/os-release": os_release("Debian GNU/Linux", "debian", "12"),
    "var/lib/dpkg/status": dpkg(base + [("curl", "7.88.1-10+deb12u5")])})
layer(f"{out}/library/alpine/3.18/01.tar.gz", {
    "etc/os-release": os_release("Alpine Linux", "alpine", "3.18.4"),
    "lib/apk/db/installed": apk([("musl", "1.2.4-r2"), ("busybox", "1.36.1-r5"), ("zlib", "1.2.13-r1")])})
layer(f"{out}/library/rockylinux/9/01.tar.gz", {
    "etc/os-release": os_release("Rocky Linux", '"rocky"', "9.2"),
    "var/lib/rpm/rpmdb.sqlite": open(f"{work}/sqlite/rpmdb.sqlite", "rb").read()})
layer(f"{out}/library/centos/7/01.tar.gz", {
    "etc/os-release": os_release("CentOS Linux", '"centos"', "7"),
    "var/lib/rpm/Packages": open(f"{work}/Packages", "rb").read()})
PY
