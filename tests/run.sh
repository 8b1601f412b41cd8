#!/usr/bin/env bash
# Builds the program (with its stand-ins) and the tests, then runs xunit's console runner under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build WaterRocketGroundStation.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export XDG_DATA_HOME="$(mktemp -d)"
mono "$runner" bin/Debug/net48/WaterRocketGroundStation.Tests.dll -parallel none -noshadow "$@"
