#!/usr/bin/env bash
# Starts Quavimex on Linux as its users start it, with the stand-ins for what these machines lack:
# the Windows stand-ins (stubs/WindowsForms, stubs/Win32, stubs/Microphone), the stand-in server
# (stubs/Server, started here unless one answers at QUAVIMEX_SERVER_URL) and the browser stand-in
# (stubs/browser/xdg-open, first on PATH). Arguments go to the app, e.g. --show-settings=Memory or
# quavimex://settings?page=Voice. Needs a display: DISPLAY, e.g. from `Xvfb :99 -screen 0 1280x800x24 &`.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
state=${QUAVIMEX_STANDIN_DIR:-$HOME/.quavimex-standin}
mkdir -p "$state" "$HOME/.config" "$HOME/.local/share"

export QUAVIMEX_SERVER_URL=${QUAVIMEX_SERVER_URL:-http://127.0.0.1:5280}
export QUAVIMEX_STANDIN_WINDOW=${QUAVIMEX_STANDIN_WINDOW:-$state/window.txt}
export QUAVIMEX_STANDIN_MICROPHONE=${QUAVIMEX_STANDIN_MICROPHONE:-}
export QUAVIMEX_APP="dotnet $root/src/bin/Debug/net10.0/Quavimex.dll"
export PATH="$root/stubs/browser:$PATH"

if [ -z "${QUAVIMEX_SKIP_BUILD:-}" ]; then
  dotnet build "$root/src" -nologo -v q >/dev/null
  dotnet build "$root/stubs/Server" -nologo -v q >/dev/null
fi
if ! curl -s -o /dev/null "$QUAVIMEX_SERVER_URL/"; then
  nohup dotnet "$root/stubs/Server/bin/Debug/net10.0/Quavimex.StandInServer.dll" --urls "$QUAVIMEX_SERVER_URL" \
    >"$state/server.log" 2>&1 &
  for _ in $(seq 50); do curl -s -o /dev/null "$QUAVIMEX_SERVER_URL/" && break; sleep 0.2; done
fi
exec $QUAVIMEX_APP "$@"
