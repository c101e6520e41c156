#!/bin/bash
# Runs the tests: the in-process ones first (they start their own engine on ports 2410/2412),
# then the web ones against the service and admin site that start.sh brings up.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
bash stubs/ldap/start.sh
MONO_REGISTRY_PATH=$(mktemp -d) dotnet test tests/PellaLor.Tests.csproj --filter 'FullyQualifiedName!~WebTests'
mkdir -p run
bash start.sh > run/start.log 2>&1 &
trap 'kill $! 2>/dev/null; kill $(cat run/site/fastcgi.pid run/site/nginx.pid 2>/dev/null) 2>/dev/null || true' EXIT
for i in $(seq 150); do (: </dev/tcp/127.0.0.1/2412) 2>/dev/null && break; sleep 2; done
dotnet test tests/PellaLor.Tests.csproj --no-build --filter 'FullyQualifiedName~WebTests'
