#!/usr/bin/env bash
# Makes the system user that runs one tenant's commands (run as root by UserContextsManager):
#   create-user.sh LAST_UID USERNAME GID GROUPNAME
# The group GROUPNAME is created with GID when it is missing (with another free gid when GID is
# taken); the user is created with the first free uid from LAST_UID on, in that group, with a home
# folder. A user that already exists is kept. Prints the user as one JSON line:
#   {"Uid": 1001, "Gid": 1001, "Username": "u42"}
set -euo pipefail
last_uid=$1 username=$2 gid=$3 group=$4

if ! getent group "$group" >/dev/null; then
  if getent group "$gid" >/dev/null; then
    groupadd "$group"
  else
    groupadd -g "$gid" "$group"
  fi
fi
gid=$(getent group "$group" | cut -d: -f3)

if ! id -u "$username" >/dev/null 2>&1; then
  uid=$last_uid
  while getent passwd "$uid" >/dev/null; do
    uid=$((uid + 1))
  done
  useradd -m -u "$uid" -g "$gid" -s /bin/bash "$username"
fi

printf '{"Uid": %s, "Gid": %s, "Username": "%s"}\n' "$(id -u "$username")" "$(id -g "$username")" "$username"
