#!/usr/bin/env bash
# Starts Claim Disk (the window, or any of its command-line switches) with the stand-ins of
# stubs/ on PATH and LD_LIBRARY_PATH, building what is missing first. Without a display it
# runs under Xvfb.
set -e
cd "$(dirname "$0")"
[ -f src/bin/Debug/net48/ClaimDisk.exe ] || dotnet build src/ClaimDisk.csproj -c Debug -nologo -v q
[ -f stubs/win32/libuser32.so ] && [ -f stubs/win32/libshell32.so ] || stubs/build.sh
export PATH="$PWD/stubs/bin:$PATH" LD_LIBRARY_PATH="$PWD/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
    exec mono src/bin/Debug/net48/ClaimDisk.exe "$@"
fi
exec xvfb-run -a mono src/bin/Debug/net48/ClaimDisk.exe "$@"
