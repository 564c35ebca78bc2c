#!/usr/bin/env bash
# Builds and starts GarneViaDesktop.exe under Mono with its stand-ins: the Ollama stand-in
# (stubs/Ollama) on 127.0.0.1:11434 and the Windows tools (stubs/windows) first on PATH.
# Needs a display: run it inside xvfb-run or a desktop session.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$top/GarneVia.slnx" -nologo -v q -clp:ErrorsOnly
bash "$top/stubs/windows/prepare.sh"
mono "$top/stubs/Ollama/bin/Debug/net48/Ollama.exe" >/dev/null 2>&1 &
ollama=$!
trap 'kill $ollama 2>/dev/null || true' EXIT
cd "$top/stubs/windows"
PATH="$top/stubs/windows:$PATH" mono "$top/GarneViaStudio/bin/Debug/net48/GarneViaDesktop.exe"
