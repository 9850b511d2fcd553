#!/usr/bin/env bash
# Starts the stand-ins (see README): builds, then runs the BRINOVIA server stand-in on a loopback
# port with its console in front, and the Revit stand-in with the add-in pointed at that server
# (under Xvfb when there is no display). Extra arguments go to the Revit stand-in (a model .rvt).
set -euo pipefail
cd "$(dirname "$0")/.."
port="${BRINOVIA_PORT:-8765}"
dotnet build BRINOVIA.Revit.sln -v q -nologo >/dev/null
export MONO_IOMAP=all
export BRINOVIA_API_BASE="http://127.0.0.1:$port" BRINOVIA_WEB_BASE="http://127.0.0.1:$port"
host=(mono stubs/revit/RevitHost/bin/Debug/net48/RevitHost.exe --addin 001_BRINOVIARevit/bin/Debug/net48/BRINOVIA.addin "$@")
if [ -z "${DISPLAY:-}" ]; then host=(xvfb-run -a -s "-screen 0 1280x800x24" "${host[@]}"); fi
"${host[@]}" > "${TMPDIR:-/tmp}/revit-host.log" 2>&1 &
hostpid=$!
trap 'kill $hostpid 2>/dev/null || true' EXIT
mono stubs/brinovia-server/bin/Debug/net48/BrinoviaServer.exe "$port" "${BRINOVIA_SERVER_DIR:-${TMPDIR:-/tmp}/brinovia-server}"
