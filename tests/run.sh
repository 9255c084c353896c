#!/usr/bin/env bash
# Installs what is missing (Debian packages), builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
packages="mono-complete xvfb xclip"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
dotnet build
# The SFTP, FTP and SOCKS5 servers, and an X server of its own for the clipboard test.
bash tests/servers.sh
display_file=$(mktemp)
Xvfb -displayfd 3 -nolisten tcp 3>"$display_file" 2>/dev/null &
trap 'kill $(jobs -p) 2>/dev/null; bash tests/servers.sh stop' EXIT
for i in $(seq 100); do [ -s "$display_file" ] && break; sleep 0.1; done
export DISPLAY=":$(cat "$display_file")"
dotnet test --no-build
