#!/usr/bin/env bash
# Builds the stand-ins for Windows' DLLs: stubs/win32/<name>.c -> stubs/win32/lib<name>.so.
set -e
cd "$(dirname "$0")/win32"
for src in *.c; do
    gcc -shared -fPIC -O2 -Wall -o "lib${src%.c}.so" "$src"
done
