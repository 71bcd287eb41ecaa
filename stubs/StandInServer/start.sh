#!/usr/bin/env bash
# Stand-in for the company's servers (Telnotor Portal API with Records and support, calendar and
# directory APIs, AI/voice gateway, ML engine, update feed): builds stubs/StandInServer and starts it
# in the background on 127.0.0.1, waits until it answers, and writes its pid to a file.
#
#   URL      http://127.0.0.1:${STANDIN_PORT:-5080}   (every base URL of the app points here)
#   files    ${STANDIN_RUN:-/tmp/alvenix-standin}/{standin.pid, standin.log}
#   state    memory only, or kept in ${STANDIN_STATE} (state.json + blobs/) when that is set
#
# Usage: stubs/StandInServer/start.sh [stop]
# Speech needs Debian's espeak-ng (text to speech) and pocketsphinx + pocketsphinx-en-us (speech to text):
#   apt-get install espeak-ng pocketsphinx pocketsphinx-en-us
set -euo pipefail
DIR=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
RUN=${STANDIN_RUN:-/tmp/alvenix-standin}
PORT=${STANDIN_PORT:-5080}
PIDFILE=$RUN/standin.pid
LOG=$RUN/standin.log

stop() {
  if [ -f "$PIDFILE" ]; then
    pid=$(cat "$PIDFILE")
    if kill -0 "$pid" 2>/dev/null; then
      kill "$pid"
      for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    fi
    rm -f "$PIDFILE"
  fi
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi

mkdir -p "$RUN"
stop
command -v espeak-ng >/dev/null || echo "note: espeak-ng is missing; /api/voice/speak will answer 503" >&2
command -v pocketsphinx_continuous >/dev/null || echo "note: pocketsphinx is missing; /api/voice/transcribe will answer 503" >&2

dotnet build "$DIR/StandInServer.csproj" -c Release --nologo -v q -o "$RUN/bin" >"$RUN/build.log" 2>&1 \
  || { cat "$RUN/build.log" >&2; echo "stand-in server: build failed" >&2; exit 1; }

STANDIN_PORT=$PORT nohup dotnet "$RUN/bin/StandInServer.dll" >"$LOG" 2>&1 </dev/null &
echo $! > "$PIDFILE"

for _ in $(seq 1 150); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    echo "stand-in server up: http://127.0.0.1:$PORT (pid $(cat "$PIDFILE"), log $LOG)"
    exit 0
  fi
  kill -0 "$(cat "$PIDFILE")" 2>/dev/null || { cat "$LOG" >&2; echo "stand-in server exited" >&2; exit 1; }
  sleep 0.2
done
echo "stand-in server did not answer on port $PORT; see $LOG" >&2
exit 1
