#!/usr/bin/env bash
# Stand-in helper (stubs/): runs a command the way a process must run to open the simulated
# dongle: with the modem-line preload (built here with gcc when missing) and MONO_IOMAP=all.
#   stubs/stand-in-env.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
[ -f "$here/bin/libmodemlines.so" ] || { mkdir -p "$here/bin"; gcc -shared -fPIC -O2 -o "$here/bin/libmodemlines.so" "$here/modemlines.c" -ldl; }
export MONO_IOMAP=all
export LD_PRELOAD="$here/bin/libmodemlines.so${LD_PRELOAD:+:$LD_PRELOAD}"
exec "$@"
