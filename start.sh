#!/usr/bin/env bash
# Starts the API stand-in on 127.0.0.1:5080 and the program against it (under Xvfb when there is
# no display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PelleVo.sln -nologo -v q
mono stubs/ApiStandIn/bin/Debug/ApiStandIn.exe 5080 stubs/ApiStandIn/seed.json &
standin=$!
trap 'kill $standin' EXIT
exe=PelleVo.UI/bin/Debug/PelleVo.UI.exe
if [ -n "${DISPLAY:-}" ]; then mono "$exe"; else xvfb-run -a -s "-screen 0 1600x1000x24" mono "$exe"; fi
