#!/bin/bash
# Runs the tests: the in-process ones first (they start their own engine on ports 2410/2412),
# then those against the service and admin site that start.sh brings up.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
LIVE="FullyQualifiedName~WebTests|FullyQualifiedName~EngineServiceTests"
getent hosts "$(hostname)" >/dev/null || echo "127.0.0.1 $(hostname)" >> /etc/hosts
bash stubs/ldap/start.sh
MONO_REGISTRY_PATH=$(mktemp -d) dotnet test tests/PellaLor.Tests.csproj --filter "FullyQualifiedName!~WebTests&FullyQualifiedName!~EngineServiceTests"
mkdir -p run
bash start.sh > run/service.log 2>&1 &
trap 'kill -9 $! 2>/dev/null; kill $(cat run/site/fastcgi.pid run/site/nginx.pid 2>/dev/null) 2>/dev/null || true' EXIT
for i in $(seq 300); do (: </dev/tcp/127.0.0.1/2412) 2>/dev/null && curl -sf -o /dev/null http://127.0.0.1:8080/default.aspx && break; sleep 1; done
MONO_REGISTRY_PATH=$(mktemp -d) dotnet test tests/PellaLor.Tests.csproj --no-build --filter "$LIVE"
