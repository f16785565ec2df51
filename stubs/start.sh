#!/usr/bin/env bash
# Starts the program here with the stand-ins: builds the modem-line library and the program,
# starts the device stand-in on /dev/ttyUSB0 (firmware it receives goes to received.bin) and
# runs the program under Mono with the library preloaded; the stand-in stops when it exits.
set -e
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl
dotnet build src -v q -nologo
python3 stubs/device.py received.bin &
trap "kill $!" EXIT
sleep 0.5
LD_PRELOAD=$PWD/stubs/modemlines.so mono src/bin/Debug/net48/com_terminal.exe
