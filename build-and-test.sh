#!/usr/bin/env bash
# Builds Claim Disk, its tests and the stand-ins of stubs/, then runs every test under Xvfb
# with the stand-ins on PATH and LD_LIBRARY_PATH.
set -e
cd "$(dirname "$0")"
stubs/build.sh
dotnet build tests/ClaimDisk.Tests/ClaimDisk.Tests.csproj -c Debug -nologo -v q
export PATH="$PWD/stubs/bin:$PATH" LD_LIBRARY_PATH="$PWD/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
runner="$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe"
xvfb-run -a mono "$runner" tests/ClaimDisk.Tests/bin/Debug/net48/ClaimDisk.Tests.dll -parallel none "$@"
