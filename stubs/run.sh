#!/bin/bash
# Runs a command with the cloud and the picture site of this machine up: Azurite (the Azure
# Storage emulator, from npm) on its usual ports with its files in a throw-away folder, and the
# static pages of stubs/site on port 8000. Both are stopped when the command ends.
#   bash stubs/run.sh dotnet run --project stubs/Desktop
set -e
stubs="$(cd "$(dirname "$0")" && pwd)"
work="${ALRETRA_TMP:-/tmp/alretra}"
mkdir -p "$work/azurite"
if [ ! -x "$work/node_modules/.bin/azurite" ]; then
  npm install --prefix "$work" --no-save --no-audit --no-fund azurite >&2
fi
data="$(mktemp -d "$work/azurite/data.XXXXXX")"
"$work/node_modules/.bin/azurite" --silent --skipApiVersionCheck --loose --location "$data" >"$work/azurite.log" 2>&1 &
azurite=$!
python3 -m http.server 8000 --bind 127.0.0.1 --directory "$stubs/site" >"$work/site.log" 2>&1 &
site=$!
trap 'kill $azurite $site 2>/dev/null; wait $azurite $site 2>/dev/null || true; rm -rf "$data"' EXIT
for port in 10000 10002 8000; do
  for _ in $(seq 100); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.2
  done
done
"$@"
