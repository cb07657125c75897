#!/usr/bin/env bash
# with-grbl-device.sh CMD [ARGS...]
#
# Stand-in for a GRBL laser controller plugged in over USB: runs CMD with the GrblDevice simulator
# (this folder) reachable as the serial port /dev/ttyUSB0, and exits with CMD's status.
#   - socat makes a pseudo terminal, links it as /dev/ttyUSB0 and runs the simulator on its other end;
#   - CMD runs in its own mount namespace where /sys/class/tty is replaced by a folder holding only
#     ttyUSB0/device/tty/, which is what .NET's SerialPort.GetPortNames() looks for, so it lists
#     /dev/ttyUSB0 (a pty alone would not be listed).
# Needs root (for /dev, unshare and mount) and Debian's socat (installed with apt-get if missing).
# GRBL_SIM_SPEED (default 10) sets how many times faster than a real machine the simulator moves.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
link=/dev/ttyUSB0
dll="$here/bin/Release/net10.0/GrblDevice.dll"

if [ $# -eq 0 ]; then
    echo "usage: $0 CMD [ARGS...]" >&2
    exit 2
fi
if [ "$(id -u)" != 0 ]; then
    echo "with-grbl-device.sh: needs root (creates $link, uses unshare and mount)" >&2
    exit 2
fi
if [ -e "$link" ] || [ -L "$link" ]; then
    echo "with-grbl-device.sh: refusing: $link already exists" >&2
    exit 2
fi
if ! command -v socat >/dev/null; then
    apt-get update -qq >/dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq socat >/dev/null
fi

# Build the simulator when it is missing or older than its sources; show the log only on failure.
if [ ! -f "$dll" ] || [ -n "$(find "$here" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$dll")" ]; then
    if ! log="$(dotnet build "$here/GrblDevice.csproj" -c Release -nologo -v q 2>&1)"; then
        echo "$log" >&2
        echo "with-grbl-device.sh: building GrblDevice failed" >&2
        exit 1
    fi
    touch "$dll"   # an up-to-date build leaves the dll untouched; mark it as checked
fi

tmp="$(mktemp -d)"
socat_pid=""
cleanup() {
    if [ -n "$socat_pid" ]; then
        kill "$socat_pid" 2>/dev/null || true
        wait "$socat_pid" 2>/dev/null || true
    fi
    # socat removes its link when it ends normally; make sure it is gone in any case.
    if [ -L "$link" ]; then rm -f "$link"; fi
    rm -rf "$tmp"
}
trap cleanup EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

mkdir -p "$tmp/ttyUSB0/device/tty"
socat pty,rawer,link="$link" EXEC:"dotnet $dll" </dev/null &
socat_pid=$!

for _ in $(seq 200); do
    [ -L "$link" ] && break
    if ! kill -0 "$socat_pid" 2>/dev/null; then
        echo "with-grbl-device.sh: socat ended before creating $link" >&2
        exit 1
    fi
    sleep 0.05
done
if [ ! -L "$link" ]; then
    echo "with-grbl-device.sh: $link did not appear" >&2
    exit 1
fi

status=0
unshare -m sh -c 'mount --bind "$0" /sys/class/tty && exec "$@"' "$tmp" "$@" || status=$?
exit "$status"
