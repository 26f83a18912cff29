#!/usr/bin/env bash
# Starts the installer on Linux: builds the program and the kernel32 console stand-in where they
# are missing, then runs the program with Mono under a virtual display, the stand-in preloaded.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
exe="$root/src/SQL2017Installer/bin/Debug/net48/SQL2017Installer.exe"
lib="$root/stubs/bin/libkernel32.so"

[ -f "$exe" ] || dotnet build "$root/src/SQL2017Installer"
[ -f "$lib" ] || { mkdir -p "$root/stubs/bin"; gcc -shared -fPIC -o "$lib" "$root/stubs/kernel32.c"; }

# TERM=dumb: Mono's terminal driver cannot resize the window, its plain console driver ignores it
exec xvfb-run -a env LD_PRELOAD="$lib" TERM=dumb mono "$exe"
