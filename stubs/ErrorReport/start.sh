#!/bin/bash
# Starts the error-report stand-in (ErrorReportServer.cs, built into bin/) on
# http://127.0.0.1:$ERRORREPORT_PORT/ (2417) in the background, storing reports in
# run/errorreports/, replacing one a previous start left running, and returns when it accepts
# connections. Pid and output: run/errorreport.pid, .log.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/../.." && pwd)
PORT=${ERRORREPORT_PORT:-2417}
RUN=$ROOT/run && mkdir -p "$RUN"
if [ -f "$RUN/errorreport.pid" ] && pid=$(cat "$RUN/errorreport.pid") && kill "$pid" 2>/dev/null; then
  while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
fi
nohup mono "$ROOT/bin/ErrorReportServer.exe" "http://127.0.0.1:$PORT/" "$RUN/errorreports" > "$RUN/errorreport.log" 2>&1 < /dev/null &
echo $! > "$RUN/errorreport.pid"
for i in $(seq 50); do (: < "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && exit 0; sleep 0.1; done
echo "error-report stand-in did not answer on 127.0.0.1:$PORT; see $RUN/errorreport.log" >&2; exit 1
