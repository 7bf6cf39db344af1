#!/usr/bin/env bash
# Starts the game server stand-in in the background and the game in this terminal, against this
# machine; the server stops when the game ends. PORT picks the server's port (default 3000).
set -e
cd "$(dirname "$0")"
[ -d stubs/server/node_modules ] || npm ci --prefix stubs/server --silent
dotnet build example/Example.csproj -v q -nologo > /dev/null
PORT=${PORT:-3000}
PORT=$PORT node stubs/server/server.js > server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$PORT) 2> /dev/null && break; sleep 0.1; done
GAME_SERVER_URL=http://127.0.0.1:$PORT dotnet example/bin/Debug/net10.0/Example.dll
