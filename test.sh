#!/usr/bin/env bash
# Installs and starts the Redis the tests talk to (Debian's redis-server on 127.0.0.1:6379),
# then runs the tests. The server is left running.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v redis-server >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server >/dev/null
fi
if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
    redis-server --port 6379 --save '' --daemonize yes >/dev/null
fi
for _ in $(seq 50); do
    redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1 && break
    sleep 0.2
done
redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null

dotnet test tests/TravelExternals.Redis.Tests
