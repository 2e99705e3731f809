#!/usr/bin/env bash
# Stand-in for an ELM327 OBD-II adapter, for trying the library by hand (there is no adapter
# here). It makes a socat pseudo-terminal linked as ./PORT and answers each command, ended by a
# CR, with its reply, two CRs and the ">" prompt: ATZ and ATI with the banner, other AT commands
# with OK, the engine RPM (010C), speed (010D) and coolant temperature (0105) given, encoded as
# the PIDs define and without spaces or echo, anything else with NO DATA.
# Usage: stubs/elm327.sh RPM SPEED TEMP [PORT]     (PORT defaults to COM8)
set -e

if [ "$1" = "--answer" ]; then
    rpm=$2 speed=$3 temp=$4
    while IFS= read -r -d $'\r' command; do
        command=${command//[$'\n ']/}
        case "${command^^}" in
            "") continue ;;
            ATZ|ATI) reply="ELM327 v1.5" ;;
            AT*) reply="OK" ;;
            010C) reply=$(printf '410C%04X' $((rpm * 4))) ;;
            010D) reply=$(printf '410D%02X' "$speed") ;;
            0105) reply=$(printf '4105%02X' $((temp + 40))) ;;
            *) reply="NO DATA" ;;
        esac
        printf '%s\r\r>' "$reply"
    done
    exit 0
fi

if [ $# -lt 3 ]; then
    echo "usage: $0 RPM SPEED TEMP [PORT]" >&2
    exit 2
fi
echo "ELM327 stand-in on ./${4:-COM8}: $1 rpm, $2 km/h, $3 °C"
exec socat pty,rawer,link="${4:-COM8}" EXEC:"$(readlink -f "$0") --answer $1 $2 $3"
