# Sourced by the start and test commands: builds the Win32 stand-in library (stubs/shell32.c)
# when it is missing or older than its source, and loads it into every process started from here.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
mkdir -p "$stubs/lib"
[ "$stubs/lib/libshell32.so" -nt "$stubs/shell32.c" ] || cc -shared -fPIC -O2 -o "$stubs/lib/libshell32.so" "$stubs/shell32.c" || return 1
export LD_PRELOAD="$stubs/lib/libshell32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# Runs a command on the current display, or under Xvfb when there is none.
on_display() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }
