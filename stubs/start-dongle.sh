#!/usr/bin/env bash
# Stand-in for a device (stubs/): makes a pseudo terminal appear as a USB dongle in
# /dev/serial/by-id/ and runs the dongle simulator behind it, with the transmitters of the file.
# A link name without "Bluegiga" selects packet mode. Lines typed here go to the transmitters
# (value, press, settings, out, in, list); stopping this script takes the dongle away.
#   stubs/start-dongle.sh [TRANSMITTER-FILE] [LINK-NAME]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
file=$(readlink -f "${1:-$here/transmitters.example.txt}")
name=${2:-usb-Bluegiga_Low_Energy_Dongle_1-if00}
sim=$here/BgApiDongleSimulator/bin/Debug/net48/BgApiDongleSimulator.exe

[ -f "$sim" ] || dotnet build "$here/BgApiDongleSimulator/BgApiDongleSimulator.csproj" -v q >&2

mode=
case "$name" in *[Bb][Ll][Uu][Ee][Gg][Ii][Gg][Aa]*) ;; *) mode=--packet ;; esac
mkdir -p /dev/serial/by-id
exec socat "PTY,link=/dev/serial/by-id/$name,raw,echo=0" "EXEC:mono $sim $file $mode --hold /dev/serial/by-id/$name,pipes,fdin=3,fdout=4"
