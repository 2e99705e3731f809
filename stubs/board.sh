#!/usr/bin/env bash
# Stand-in for the IxvaTor dyno board, for trying the library by hand (there is no board here).
# It makes a socat pseudo-terminal linked as ./PORT and lists itself in pnp-devices.txt (plug in),
# waits for the program's first command (the divider it sends on connecting), then sends FILE's
# measurement lines one every 50 ms and prints what the program sends it. At its end it takes its
# line out of pnp-devices.txt (unplug). It never answers the board's Code: challenge.
# Usage: stubs/board.sh FILE [PORT]     (PORT defaults to COM7; stubs/pull.txt is a sample FILE)
set -e

# Runs under socat: stdin is what the program sends, stdout goes to the program.
if [ "$1" = "--play" ]; then
    send() {
        while IFS= read -r line; do
            printf '%s\n' "$line"
            sleep 0.05
        done < "$1"
    }
    got="" sender=""
    while IFS= read -r -d '' -n 1 -t 0.3 c || [ $? -gt 128 ]; do
        if [ -n "$c" ]; then
            got+=$c
            if [ -z "$sender" ]; then send "$2" & sender=$!; fi
        elif [ -n "$got" ]; then
            echo "board got: $got" >&2
            got=""
        elif [ -n "$sender" ] && ! kill -0 "$sender" 2>/dev/null; then
            break
        fi
    done
    exit 0
fi

if [ ! -f "$1" ]; then
    echo "usage: $0 FILE [PORT]" >&2
    exit 2
fi
port=${2:-COM7}
line="USB\\VID_04B4&PID_1234\\$port"$'\t'"IxvaTor USB Serial ($port)"

unplug() {
    grep -vxF "$line" pnp-devices.txt > pnp-devices.tmp || true
    mv pnp-devices.tmp pnp-devices.txt
    echo "board on ./$port unplugged"
}

socat pty,rawer,link="$port" EXEC:"$(readlink -f "$0") --play $(readlink -f "$1")" &
while [ ! -e "$port" ]; do sleep 0.1; done
{ cat pnp-devices.txt 2>/dev/null || true; echo "$line"; } > pnp-devices.tmp
mv pnp-devices.tmp pnp-devices.txt
trap unplug EXIT
echo "board on ./$port plugged in, waiting for the program"
wait
