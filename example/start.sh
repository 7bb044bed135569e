#!/usr/bin/env bash
# Starts the stub server (NorviTo API and Google Places) on 127.0.0.1:$PORT, then the app on the
# device console; the server stops when the console quits. Commands come from standard input.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT=${PORT:-5080}
dotnet build example/Example.csproj -nologo -v q >&2
dotnet build stubs/Servers/NorviTo.StubServers.csproj -nologo -v q >&2
dotnet stubs/Servers/bin/Debug/net10.0/NorviTo.StubServers.dll "$PORT" > "${TMPDIR:-/tmp}/norvito-stub-server.log" &
SERVER=$!
trap 'kill $SERVER' EXIT
sleep 1
dotnet example/bin/Debug/net10.0/NorviTo.Example.dll "$PORT"
