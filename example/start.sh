#!/usr/bin/env bash
# Starts the stub server (NorviTo API and Google Places) on 127.0.0.1:$PORT, then the app on the
# device console; the server stops when the console quits. Commands come from standard input.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT=${PORT:-5080}
LOG="${TMPDIR:-/tmp}/norvito-build.log"
for p in example/Example.csproj stubs/Servers/NorviTo.StubServers.csproj; do
  dotnet build "$p" -nologo > "$LOG" 2>&1 || { cat "$LOG" >&2; exit 1; }
done
dotnet stubs/Servers/bin/Debug/net10.0/NorviTo.StubServers.dll "$PORT" > "${TMPDIR:-/tmp}/norvito-stub-server.log" &
SERVER=$!
trap 'kill $SERVER' EXIT
sleep 1
dotnet example/bin/Debug/net10.0/NorviTo.Example.dll "$PORT"
