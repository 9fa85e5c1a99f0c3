#!/usr/bin/env bash
# Starts the local assistant, and the service stand-in beside it; its arguments (--register-only,
# a launch link) are passed on.
set -e
cd "$(dirname "$0")"
dotnet build assistant -nologo -v q >/dev/null
. stubs/env.sh
start_service
on_display mono assistant/bin/Debug/net48/CeramicLocalAssistant.exe "$@"
