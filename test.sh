#!/bin/bash
# Builds the program, the stand-ins in stubs/ and the tests, then runs the tests under Xvfb
# with their own HOME, registry and stand-in state, the Windows tools stand-in first on PATH.
set -e
cd "$(dirname "$0")"
dotnet build stubs/tools/Tools.csproj -nologo -v q
dotnet build tests/WinRansomProtect.Tests.csproj -nologo -v q
RUNNER="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
ROOT=$(mktemp -d)
export HOME=$ROOT/home MONO_REGISTRY_PATH=$ROOT/registry WRP_STUB_STATE=$ROOT/stubs
export PATH="$PWD/stubs/tools/bin:$PATH" SystemRoot="$PWD/stubs/tools/bin"
mkdir -p "$HOME"
# openbox is the window manager that minimises and focuses windows, as a desktop does. The program's process
# rules look at every process it can see and end those whose command line looks like an attack (say, one with
# "format" in it): the tests run in their own process namespace, so that only the tests' processes are seen.
RUN='openbox & sleep 1; exec mono "$0" tests/bin/Debug/net48/WinRansomProtect.Tests.dll -parallel none -noshadow -appdomains denied "$@"'
NS="unshare --pid --fork --mount-proc"; $NS true 2>/dev/null || NS=
$NS bash -c 'xvfb-run -a -s "-screen 0 1280x1024x24" bash -c "$0" "$@"; exit $?' "$RUN" "$RUNNER" "$@"
