#!/usr/bin/env bash
# Starts the image service stand-in (stubs/service) on 127.0.0.1:<port, 17800> with the desktop
# releases in <folder, stubs/releases>.
set -e
cd "$(dirname "$0")"
dotnet build stubs/service -nologo -v q >/dev/null
mkdir -p "${2:-stubs/releases}"
exec mono stubs/service/bin/Debug/net48/Service.exe "${1:-17800}" "${2:-stubs/releases}"
