#!/usr/bin/env bash
# Starts the servers, points the app at them and runs it on the device console:
#   ./start.sh [device folder]      (default ./device); typed commands on stdin, e.g.  printf 'tap btnInfo\nquit\n' | ./start.sh
set -euo pipefail
cd "$(dirname "$0")"
device=${1:-device}
stubs/start-servers.sh >&2
mkdir -p "$device/sdcard/Download"
settings="$device/sdcard/Download/settings.txt"
{ grep -sv -E '^(PARSE_SERVER|GUIDES_SERVER|API_SERVER|LOCAL_SERVER) ' "$settings" || true
  echo "PARSE_SERVER http://127.0.0.1:1337/1/"
  echo "GUIDES_SERVER http://127.0.0.1:5080/"
  echo "API_SERVER http://127.0.0.1:5080/"
  echo "LOCAL_SERVER WelriRiaOnSite localhost:5080"; } >"$settings.new"
mv "$settings.new" "$settings"
dotnet build stubs/Device -v q -nologo >&2
exec dotnet run --no-build --project stubs/Device -- "$device"
