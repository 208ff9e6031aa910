#!/bin/bash
# Builds and starts the program under Mono, with the Windows tools stand-in first on PATH.
set -e
cd "$(dirname "$0")"
dotnet build stubs/tools/Tools.csproj -nologo -v q >/dev/null
dotnet build src/WinRansomProtect.csproj -nologo -v q >/dev/null
export PATH="$PWD/stubs/tools/bin:$PATH" SystemRoot="$PWD/stubs/tools/bin"
exec mono src/bin/Debug/net48/WinRansomProtect.exe "$@"
