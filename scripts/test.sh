#!/usr/bin/env bash
# Builds GarneViaDesktop.exe, Setup.exe, the Ollama stand-in and the tests, then runs the tests under
# Mono and Xvfb with the Ollama stand-in listening and the Windows tool stand-ins first on PATH.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$top/GarneVia.slnx" -nologo -v q -clp:ErrorsOnly
bash "$top/stubs/windows/prepare.sh"
log=$(mktemp)
mono "$top/stubs/Ollama/bin/Debug/net48/Ollama.exe" >"$log" 2>&1 &
ollama=$!
trap 'kill $ollama 2>/dev/null || true; rm -f "$log"' EXIT
for _ in $(seq 100); do grep -q listening "$log" && break; sleep 0.1; done
runner=$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe
cd "$top/stubs/windows"
set +e
PATH="$top/stubs/windows:$PATH" xvfb-run -a -s "-screen 0 1400x900x24" mono "$runner" "$top/tests/bin/Debug/net48/GarneViaStudio.Tests.dll" -parallel none | tee "$log.out"
code=${PIPESTATUS[0]}
set -e
# One plain closing line for CI: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log.out" | tail -1 |
    { read -r total errors failed skipped && echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"; }
rm -f "$log.out"
exit "$code"
