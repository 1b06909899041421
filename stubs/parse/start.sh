#!/usr/bin/env bash
# Starts Debian's PostgreSQL (cluster, role and database made when missing) and parse-server
# on 127.0.0.1:1337, waits until it answers, then seeds the guide catalogue (seed.js).
# Log: stubs/parse/parse.log.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$ver main" || pg_createcluster "$ver" main >/dev/null
pg_lsclusters -h | grep -q "^$ver main .* online" || pg_ctlcluster "$ver" main start
for i in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
psql_su() { su postgres -c "psql -qtA -c \"$1\""; }
[ "$(psql_su "SELECT 1 FROM pg_roles WHERE rolname='welriria'")" = 1 ] ||
  psql_su "CREATE ROLE welriria LOGIN PASSWORD 'welriria'"
[ "$(psql_su "SELECT 1 FROM pg_database WHERE datname='welriria'")" = 1 ] ||
  psql_su "CREATE DATABASE welriria OWNER welriria"

[ -d "$here/node_modules" ] || (cd "$here" && npm ci --no-audit --no-fund)
if ! curl -sf http://127.0.0.1:1337/1/health >/dev/null; then
  (cd "$here" && nohup node index.js >"$here/parse.log" 2>&1 &)
  for i in $(seq 60); do curl -sf http://127.0.0.1:1337/1/health >/dev/null && break; sleep 1; done
fi
curl -sf http://127.0.0.1:1337/1/health >/dev/null || { cat "$here/parse.log"; exit 1; }
node "$here/seed.js"
echo "parse-server: http://127.0.0.1:1337/1/"
