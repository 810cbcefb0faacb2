#!/bin/bash
# The test command: builds the pty shim and the receiver stand-in, then runs the tests under Xvfb
# with the shim loaded, so that SerialPort opens the socat pairs that the tests make.
set -e
cd "$(dirname "$0")/.."
mkdir -p stubs/obj
gcc -shared -fPIC -o stubs/obj/ptyserial.so stubs/ptyserial.c -ldl
dotnet build stubs/Receiver -v q -nologo
LD_PRELOAD=$PWD/stubs/obj/ptyserial.so xvfb-run -a dotnet test tests
