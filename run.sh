#!/usr/bin/env bash
# Starts the program under Mono with the options given, after bringing up the stand-in download
# server (stubs/server); builds it first when it has not been built yet.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/src/bin/Release/net48/TaldariaDownloader.exe"
[ -f "$exe" ] || dotnet build "$here/src/TaldariaDownloader.csproj" -c Release -nologo -v quiet
bash "$here/stubs/server/up.sh"
exec mono "$exe" "$@"
