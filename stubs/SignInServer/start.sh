#!/usr/bin/env bash
# Stand-in for the sign-in services (Telnotor identity with its access-status endpoints, Microsoft
# sign-in, Google's token server) and the Gmail API: builds stubs/SignInServer, starts it in the
# background on 127.0.0.1:${SIGNIN_PORT:-5090}, and waits until it answers.
#
#   stubs/SignInServer/start.sh          build, (re)start, wait
#   stubs/SignInServer/start.sh stop     stop the server this script started
#   stubs/SignInServer/start.sh status   say whether it runs
#
# State (signing key, refresh tokens, access status, Gmail mailboxes), pid file and log live in
# ${SIGNIN_STATE:-${TMPDIR:-/tmp}/alvenix-signin}; add --fresh to start from an empty state.
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
PORT=${SIGNIN_PORT:-5090}
STATE=${SIGNIN_STATE:-${TMPDIR:-/tmp}/alvenix-signin}
PIDFILE=$STATE/server.pid
LOG=$STATE/server.log
URL=http://127.0.0.1:$PORT

running() { [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; }

stop() {
  if running; then
    local pid; pid=$(cat "$PIDFILE")
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    kill -9 "$pid" 2>/dev/null || true
  fi
  rm -f "$PIDFILE"
}

case "${1:-}" in
  stop) stop; exit 0 ;;
  status) if running; then echo "running (pid $(cat "$PIDFILE")) on $URL"; else echo "not running"; exit 1; fi; exit 0 ;;
esac

stop
if curl -fsS "$URL/healthz" >/dev/null 2>&1; then
  echo "SignInServer: something not started by this script already answers on $URL" >&2
  exit 1
fi
[ "${1:-}" = --fresh ] && rm -rf "$STATE"
mkdir -p "$STATE"

dotnet build "$HERE/SignInServer.csproj" -c Release -nologo -v q -clp:ErrorsOnly >"$STATE/build.log" 2>&1 \
  || { cat "$STATE/build.log" >&2; echo "SignInServer: build failed" >&2; exit 1; }
OUT=$HERE/bin/Release/net10.0

# The content root is the output folder, where appsettings.json is copied.
# exec: the pid recorded is the server's own.
(cd "$OUT" && SIGNIN_STATE=$STATE SIGNIN_PORT=$PORT exec nohup dotnet SignInServer.dll >"$LOG" 2>&1 </dev/null) &
echo $! >"$PIDFILE"

for _ in $(seq 1 120); do
  if curl -fsS "$URL/healthz" >/dev/null 2>&1; then
    echo "SignInServer: answering on $URL (pid $(cat "$PIDFILE"), state $STATE)"
    exit 0
  fi
  running || { cat "$LOG" >&2; echo "SignInServer: exited during start" >&2; rm -f "$PIDFILE"; exit 1; }
  sleep 0.5
done
cat "$LOG" >&2
echo "SignInServer: no answer on $URL after 60 s" >&2
stop
exit 1
