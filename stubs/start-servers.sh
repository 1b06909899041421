#!/usr/bin/env bash
# Starts the servers the app and the tests talk to, on this machine, when they are not running:
# Postgres + parse-server (127.0.0.1:1337/1/, catalogue seeded), the guide files (stubs/data/out)
# and stubs/Services (127.0.0.1:5080).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

"$here/parse/start.sh"

# The guide files stubs/Services serves, built when missing or older than their sources.
if [ ! -f "$here/data/out/.built" ] || [ -n "$(find "$here/data" -maxdepth 1 -type f -newer "$here/data/out/.built")" ]; then
  "$here/data/build.sh"
fi

if ! curl -s -o /dev/null http://127.0.0.1:5080/; then
  dotnet build "$here/Services" -v q -nologo >/dev/null
  (cd "$here/Services" && nohup dotnet run --no-build --urls http://127.0.0.1:5080 >"$here/Services/services.log" 2>&1 &)
  for i in $(seq 60); do curl -s -o /dev/null http://127.0.0.1:5080/ && break; sleep 1; done
fi
curl -s -o /dev/null http://127.0.0.1:5080/ || { cat "$here/Services/services.log"; exit 1; }
echo "services: http://127.0.0.1:5080/"
