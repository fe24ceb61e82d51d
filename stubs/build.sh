#!/usr/bin/env bash
# Builds the stand-ins of stubs/ into stubs/bin (see the README): the kernel32 shim, the platform
# support module under its three names, the debug help library, the remote sync host and the PS3
# addr2line wrapper.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin/Windows bin/Xenon bin/PS3
gcc -shared -fPIC -O2 -o bin/libkernel32.so kernel32.c -ldl
g++ -shared -fPIC -O2 -o bin/Windows/WindowsTools.dll ConsoleSupport.cpp -ldl
cp bin/Windows/WindowsTools.dll bin/Xenon/XeTools.dll
cp bin/Windows/WindowsTools.dll bin/PS3/PS3Tools.dll
mcs -nologo -out:bin/SyncHost.exe SyncHost.cs
gcc -shared -fPIC -O2 -o bin/dbghelp.dll dbghelp.c
cp ppu-lv2-addr2line bin/ppu-lv2-addr2line
