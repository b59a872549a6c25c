#!/usr/bin/env bash
# Hands a folder to one tenant's user (run as root by PermissionsManager):
#   set-folder-permissions.sh PATH UID GID
# The user and group own everything below PATH, and only the owner may read, write or enter it.
set -euo pipefail
path=$1 uid=$2 gid=$3

if [ ! -e "$path" ]; then
  echo "No such file or folder: $path" >&2
  exit 1
fi

chown -R "$uid:$gid" "$path"
chmod -R u+rwX,go-rwx "$path"
echo "$path is owned by $uid:$gid and closed to others"
