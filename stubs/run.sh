#!/bin/bash
# Runs a command with the stand-ins: starts server.py unless something already answers on
# 127.0.0.1:443, sets MONO_IOMAP=all, puts stubs/bin (explorer.exe, xdg-open) first on PATH, runs
# under xvfb-run when DISPLAY is unset, then stops the server it started.
here=$(cd "$(dirname "$0")" && pwd)
state=/usr/local/share/magicdesk-stub
export MONO_IOMAP=all PATH="$here/bin:$PATH"
pid=
if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
  python3 "$here/server.py" "$state/server.crt" "$state/server.key" & pid=$!
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.1; done
fi
if [ -z "$DISPLAY" ]; then xvfb-run -a -s "-screen 0 1280x800x24" "$@"; else "$@"; fi
rc=$?
[ -n "$pid" ] && kill "$pid"
exit $rc
