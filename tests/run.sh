#!/usr/bin/env bash
# Installs what is missing (Debian packages), builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
packages="mono-complete"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
dotnet build
dotnet test --no-build
