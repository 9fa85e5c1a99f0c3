#!/usr/bin/env bash
# Starts the desktop edition with the service stand-in: it installs itself into its home folder,
# starts the installed copy, which listens on 17865 and opens the app window. Arguments are passed
# on (e.g. --background). Returns when no copy of the program runs any more.
set -e
cd "$(dirname "$0")"
dotnet build desktop -nologo -v q >/dev/null
. stubs/env.sh
start_service
mkdir -p "$HOME/Desktop"
# The working folder holds the browser stand-in at both paths that Open() uses.
work=$PWD/stubs/lib/browser
mkdir -p "$work/Microsoft/Edge/Application"
cp stubs/msedge.exe "$work/Microsoft/Edge/Application/msedge.exe"
cp stubs/msedge.exe "$work/Microsoft\\Edge\\Application\\msedge.exe"
exe=$PWD/desktop/bin/Debug/net48/陶瓷AI桌面版.exe
cd "$work"
# tini adopts and reaps the copies that exit, so an update's restart sees the old one gone.
on_display tini -s -- bash -c 'mono "$0" "$@"; while pgrep -f "^[^ ]*mono[^ ]* .*陶瓷AI桌面版\.exe" >/dev/null; do sleep 1; done' "$exe" "$@"
