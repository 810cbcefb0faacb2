#!/bin/bash
# Stand-in test bench: builds what is missing, makes two socat null-modem pairs
# (/dev/ttyUSB0 -> receiver stand-in, /dev/ttyUSB1 -> reference stand-in), starts the
# stand-ins and runs the program with the pty shim; ends everything it started on exit.
# Usage: stubs/start.sh [receiver arguments, replacing --fix 1 --sv ...]
set -u
ROOT=$(cd "$(dirname "$0")/.." && pwd)
DIR=/tmp/agn900-stubs
SHIM=$ROOT/stubs/obj/ptyserial.so
RX=$ROOT/stubs/Receiver/bin/Debug/net48/Receiver.exe
EXE=$ROOT/src/bin/Debug/net48/MultiportFirmwareUpdate.exe
cd "$ROOT" && mkdir -p "$DIR" stubs/obj

# stale TARGET DIR...: true when TARGET is missing or older than a source file in DIR
stale() { local t=$1; shift; [ ! -e "$t" ] || [ -n "$(find "$@" -newer "$t" \( -name '*.c' -o -name '*.cs' -o -name '*.csproj' -o -name '*.resx' \) -not -path '*/obj/*' -not -path '*/bin/*' | head -1)" ]; }
stale "$SHIM" stubs/ptyserial.c && { gcc -shared -fPIC -o "$SHIM" stubs/ptyserial.c -ldl || exit 1; }
stale "$RX" stubs/Receiver && { dotnet build stubs/Receiver -v q -nologo || exit 1; }
stale "$EXE" src && { dotnet build src -v q -nologo || echo "start.sh: the program did not build"; }

PIDS=
cleanup() { [ -n "$PIDS" ] && kill $PIDS 2>/dev/null; wait 2>/dev/null; }
trap cleanup EXIT
trap 'exit 130' INT TERM HUP

for pair in ttyUSB0:receiver ttyUSB1:reference; do
    dev=/dev/${pair%%:*} far=$DIR/${pair#*:}
    [ -L "$dev" ] && rm -f "$dev"
    rm -f "$far"
    socat pty,link=$dev,raw,echo=0 pty,link=$far,raw,echo=0 & PIDS="$PIDS $!"
done
for i in $(seq 50); do
    [ -e /dev/ttyUSB0 ] && [ -e /dev/ttyUSB1 ] && [ -e $DIR/receiver ] && [ -e $DIR/reference ] && break
    sleep 0.1
done
[ -e $DIR/receiver ] && [ -e $DIR/reference ] || { echo "start.sh: socat links missing"; exit 1; }

if [ $# -eq 0 ]; then
    set -- --fix 1 --sv 3:42,6:38,11:35,14:40,19:31,22:44,28:29,32:36
fi
# the panel takes whichever port answers first, so each stand-in records its own flash
mono "$RX" $DIR/receiver "$@" --out $DIR/flashed-ttyUSB0.bin > $DIR/receiver.log 2>&1 & PIDS="$PIDS $!"
mono "$RX" $DIR/reference --fix 1 --sv 3:43,6:37,11:36,14:41,19:30,22:43,28:30,32:37 \
    --out $DIR/flashed-ttyUSB1.bin > $DIR/reference.log 2>&1 & PIDS="$PIDS $!"
echo "stand-ins: /dev/ttyUSB0 receiver, /dev/ttyUSB1 reference; logs and flashed-PORT.bin in $DIR"

[ -e "$EXE" ] || { echo "start.sh: $EXE missing"; exit 1; }
# started in the background and waited for, so that a signal to this script reaches the trap
MONO_IOMAP=all LD_PRELOAD=$SHIM mono "$EXE" & PIDS="$PIDS $!"
wait $!
