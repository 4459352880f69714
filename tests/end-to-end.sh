#!/usr/bin/env bash
# End-to-end run of the launcher against the update-server and game stand-ins, through the README's start
# command, in a temporary install folder with its own XDG_DATA_HOME (Mono's LocalApplicationData).
# Needs root, as stubs/update-server/start.sh does. Every wait is bounded; every process started is ended.
set -euo pipefail
cd "$(dirname "$0")/.."
work=$(mktemp -d)
server=${UPDATE_SERVER_DIR:-/var/tmp/welretec-update-server}
export WELRETEC_INSTALL=$work/install XDG_DATA_HOME=$work/data
Xvfb -displayfd 3 -nolisten tcp 3>"$work/display" 2>/dev/null &
xvfb=$!
finish() {
    pkill -f "$work" || true
    kill "$xvfb" 2>/dev/null || true
    [ ! -f "$server/nginx.conf" ] || nginx -c "$server/nginx.conf" -s stop 2>/dev/null || true
    rm -rf "$work"
}
trap finish EXIT
wait_for() {
    for _ in $(seq 120); do
        if "$@"; then
            return 0
        fi
        sleep 0.5
    done
    echo "FAILED: $*"
    return 1
}
installed() { grep -q "\"$1\"" "$WELRETEC_INSTALL/version.json"; }
wait_for test -s "$work/display"
export DISPLAY=:$(cat "$work/display")

echo "== up to date: the game stand-in starts and the launcher exits"
timeout 120 bash start.sh 1.0.0 > "$work/first.log" 2>&1
wait_for grep -q "game stand-in started in $WELRETEC_INSTALL/Game" "$work/first.log"

echo "== newer release: the worker installs 1.1.0"
timeout 120 bash start.sh 1.1.0 > "$work/update.log" 2>&1
wait_for installed 1.1.0

echo "== a partial download of 1.2.0 is resumed and installed"
bash stubs/update-server/publish.sh build 1.2.0
sha256=$(grep -o '[0-9a-f]\{64\}' "$server/site/downloads/release.json")
mkdir -p "$XDG_DATA_HOME/WelretecAI/Updates/1.2.0"
: > "$server/access.log"
head -c 4096 "$server/site/downloads/welretec-1.2.0.zip" > "$XDG_DATA_HOME/WelretecAI/Updates/1.2.0/package.$sha256.zip.downloading"
timeout 120 mono "$WELRETEC_INSTALL/Welretec.exe"
wait_for installed 1.2.0
grep -q '"GET /downloads/welretec-1.2.0.zip HTTP/1.1" 206' "$server/access.log"

echo "== the updated install enters the game"
timeout 120 mono "$WELRETEC_INSTALL/Welretec.exe" > "$work/next.log" 2>&1
wait_for grep -q "game stand-in started" "$work/next.log"
echo "== end-to-end passed"
