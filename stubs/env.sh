# Sourced by the start and test commands: builds the Win32 stand-in library (stubs/shell32.c)
# when it is missing or older than its source, and loads it into every process started from here.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
mkdir -p "$stubs/lib"
[ "$stubs/lib/libshell32.so" -nt "$stubs/shell32.c" ] || cc -shared -fPIC -O2 -o "$stubs/lib/libshell32.so" "$stubs/shell32.c" || return 1
export LD_PRELOAD="$stubs/lib/libshell32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# Runs a command on the current display, or under Xvfb when there is none.
on_display() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }
# explorer.exe and the other stand-in commands.
export PATH="$stubs/bin:$PATH"
# Points the programs at the service stand-in (CERAMIC_SERVICE_ORIGIN), starting it when nothing
# answers there; it is stopped when the calling script exits.
start_service() {
    export CERAMIC_SERVICE_ORIGIN=${CERAMIC_SERVICE_ORIGIN:-http://127.0.0.1:17800}
    curl -s -o /dev/null "$CERAMIC_SERVICE_ORIGIN/" && return
    "$stubs/../service.sh" "${CERAMIC_SERVICE_ORIGIN##*:}" & trap "kill $! 2>/dev/null" EXIT
    for i in $(seq 60); do curl -s -o /dev/null "$CERAMIC_SERVICE_ORIGIN/" && return; sleep 0.5; done
}
