#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, then runs the tests under Mono on a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -c Release -nologo -v quiet
# The window's download asks for downloads.example, which the stand-in answers on this machine.
bash stubs/server/up.sh
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Tests.dll -noshadow -parallel none "$@"
