#!/usr/bin/env bash
# Starts Claim Disk (the window, or any of its command-line switches) with the stand-ins of
# stubs/ on PATH and LD_LIBRARY_PATH, building what is missing first, and points it at the
# licence-server stand-in (started here and left running, unless CLAIMDISK_PORTAL_API is set).
# Without a display it runs under Xvfb. The caller's folder stays the working directory, so a
# relative folder argument or CLAIMDISK_DATA_DIR is read against it.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
[ -f "$here/src/bin/Debug/net48/ClaimDisk.exe" ] || dotnet build "$here/src/ClaimDisk.csproj" -c Debug -nologo -v q
for c in "$here"/stubs/win32/*.c; do [ -f "$here/stubs/win32/lib$(basename "$c" .c).so" ] || { "$here/stubs/build.sh"; break; }; done
export PATH="$here/stubs/bin:$PATH" LD_LIBRARY_PATH="$here/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
if [ -z "$CLAIMDISK_PORTAL_API" ]; then
    port="${CLAIMDISK_LICENSE_PORT:-8787}"
    # Left running for a restarted or second window; a later start finds the port taken and uses it.
    nohup "$here/stubs/license-server" "$port" >/dev/null 2>&1 &
    export CLAIMDISK_PORTAL_API="http://127.0.0.1:$port"
fi
run=(mono "$here/src/bin/Debug/net48/ClaimDisk.exe" "$@")
[ -n "$DISPLAY" ] || run=(xvfb-run -a "${run[@]}")
"${run[@]}"
