#!/usr/bin/env bash
# Builds everything and runs all tests, starting the servers they need first.
set -euo pipefail
cd "$(dirname "$0")"
stubs/start-servers.sh
dotnet test WelriRia.sln "$@"
