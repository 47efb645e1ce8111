#!/usr/bin/env bash
# Builds the three programs, the stand-ins in each stubs/ folder and the tests.
set -e
top=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$top/DisplayStatus/stubs/bin"
gcc -shared -fPIC -o "$top/DisplayStatus/stubs/bin/libkernel32.so" "$top/DisplayStatus/stubs/kernel32.c"
gcc -shared -fPIC -o "$top/DisplayStatus/stubs/bin/libuser32.so" "$top/DisplayStatus/stubs/user32.c" -lX11
dotnet build "$top/All.slnx" -nologo -v q
