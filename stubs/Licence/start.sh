#!/bin/bash
# Starts the licence server stand-in (LicenceServer.cs, built into bin/) on
# http://127.0.0.1:$LICENCE_PORT/ (2416) in the background, replacing one a previous start left
# running, and returns when it accepts connections. Pid and output: run/licence.pid, .log.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/../.." && pwd)
PORT=${LICENCE_PORT:-2416}
RUN=$ROOT/run && mkdir -p "$RUN"
if [ -f "$RUN/licence.pid" ] && pid=$(cat "$RUN/licence.pid") && kill "$pid" 2>/dev/null; then
  while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
fi
nohup mono "$ROOT/bin/LicenceServer.exe" "http://127.0.0.1:$PORT/" > "$RUN/licence.log" 2>&1 < /dev/null &
echo $! > "$RUN/licence.pid"
for i in $(seq 50); do (: < "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && exit 0; sleep 0.1; done
echo "licence stand-in did not answer on 127.0.0.1:$PORT; see $RUN/licence.log" >&2; exit 1
