#!/usr/bin/env bash
# Builds both programs and runs the tests under Xvfb, with the stand-in library loaded and a
# temporary home, so the registry, app data and desktop of the tests stay out of the real one.
set -e
cd "$(dirname "$0")"
. stubs/env.sh
dotnet build assistant -nologo -v q
dotnet build stubs/service -nologo -v q
dotnet build tests -nologo -v q
export HOME=$(mktemp -d) DOTNET_NOLOGO=1
xvfb-run -a dotnet test tests --no-build "$@"
