#!/usr/bin/env bash
# Builds the solution and runs every test under Mono (under Xvfb when there is no display).
# Its last line is "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
# The winspool.Drv stand-in is a native library: built when missing or older than its source.
[ stubs/winspool/libwinspool.so -nt stubs/winspool/winspool.c ] ||
    gcc -shared -fPIC -o stubs/winspool/libwinspool.so stubs/winspool/winspool.c
if ! dotnet build PelleVo.sln -nologo -v q; then
    echo "0 passed, 1 failed"
    exit 1
fi
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xml="$(mktemp)"
cmd=(mono "$runner" tests/PelleVo.Tests/bin/Debug/PelleVo.Tests.dll -noshadow -xml "$xml" "$@")
[ -n "${DISPLAY:-}" ] || cmd=(xvfb-run -a -s "-screen 0 1600x1000x24" "${cmd[@]}")
# Mono 6.8 now and then aborts in its own runtime or in libgdiplus (a double free) and its
# crash dump can hang, deaf to SIGTERM: such a run is killed, leaves no results and is run once more.
for attempt in 1 2; do
    : > "$xml"
    timeout -k 30 1500 "${cmd[@]}"
    rc=$?
    [ -s "$xml" ] && break
    echo "The test runner ended without results (exit $rc); running the tests again."
done
python3 - "$xml" "$rc" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find("assembly")
    passed, failed = int(a.get("passed")), int(a.get("failed")) + int(a.get("errors") or 0)
except Exception:
    passed, failed = 0, 1
if sys.argv[2] != "0" and failed == 0:
    failed = 1
print(f"{passed} passed, {failed} failed")
sys.exit(1 if failed else 0)
PY
