#!/usr/bin/env bash
# Builds the program (with its stand-ins) and the tests, then runs xunit's console runner under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build WaterRocketGroundStation.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export XDG_DATA_HOME="$(mktemp -d)"
export XDG_DESKTOP_DIR="$XDG_DATA_HOME"
# Mono 6.8 opens the board stand-in's pseudo-terminal only with the modem-line shim beside the tests.
[ -f bin/Debug/net48/libptymodem.so ] && export LD_PRELOAD="$PWD/bin/Debug/net48/libptymodem.so"
mono "$runner" bin/Debug/net48/WaterRocketGroundStation.Tests.dll -parallel none -noshadow "$@"
