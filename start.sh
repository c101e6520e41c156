#!/bin/bash
# Builds the product, prepares run/ (a registry with a fresh install's settings when empty, logs,
# the mail store), starts the stand-ins and the admin site, then runs the service in the
# foreground until Ctrl+C or SIGTERM.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
dotnet build PellaLor.slnx -v q
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$ROOT/run/registry}
export PELLALOR_STORE=${PELLALOR_STORE:-$ROOT/run/store}
export MONO_IOMAP=all
mkdir -p "$MONO_REGISTRY_PATH" "$PELLALOR_STORE"
[ -n "$(ls -A "$MONO_REGISTRY_PATH")" ] || bash Service/seed-registry.sh "$ROOT/run"
# The event sink reaches the service at tcp://<machine name>:2410.
getent hosts "$(hostname)" >/dev/null || echo "127.0.0.1 $(hostname)" >> /etc/hosts
bash stubs/ldap/start.sh
bash stubs/Licence/start.sh
bash stubs/ErrorReport/start.sh
bash 001_PellaLorEnterpriseAdministration/start-site.sh
exec mono bin/PellaLor.Service.exe
