#!/usr/bin/env bash
# Runs devcheck end to end through the stand-ins in stubs/: each case copies devcheck.exe beside
# an oem.ini of its own, runs it as the README does and checks the stand-ins' lines on stderr.
set -u
cd "$(dirname "$0")/.."
make -s -C stubs || exit 1
dotnet build src -nologo -v q || exit 1
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
pass=0
fail=0

# The first line is the devnode of an unplugged device that shares its ID with the second.
cat > "$tmp/devices.txt" <<'T'
36fc9e60-c465-11cf-8056-444553540000 USB\VID_1A86&PID_7523 absent
36fc9e60-c465-11cf-8056-444553540000 USB\VID_1A86&PID_7523 problem
e0cbf06c-cd8b-4647-bb8a-263b43f0f974 USB\VID_8087&PID_0A2A disabled
4d36e972-e325-11ce-bfc1-08002be10318 PCI\VEN_8086&DEV_24FD stopped
36fc9e60-c465-11cf-8056-444553540000 USB\VID_046D&PID_C52B running
T
# An imaging device whose hardware ID is longer than the 512-byte property buffer
printf '6bdd1fc6-810f-11d0-bec7-08002be2092f USB\\VID_0C45&PID_6366&%0233d stopped\n' 0 >> "$tmp/devices.txt"

# ini NAME: a fresh folder NAME holding devcheck.exe and the oem.ini read from stdin
ini() {
    mkdir "$tmp/$1"
    cp src/bin/Debug/net48/devcheck.exe "$tmp/$1"
    cat > "$tmp/$1/oem.ini"
}

# run NAME EXPECTED ARGS...: runs devcheck in NAME with ARGS; the stand-ins' lines and the exit
# code must be EXPECTED
run() {
    local name=$1 want=$2 got
    shift 2
    got=$(LD_LIBRARY_PATH=$PWD/stubs SETUPAPI_DEVICES=$tmp/devices.txt \
        xvfb-run -a mono "$tmp/$name/devcheck.exe" "$@" 2>&1 >/dev/null; echo "exit $?")
    got=$(grep -E '^(audio|setupapi|exit)' <<< "$got")
    if [ "$got" == "$want" ]; then
        pass=$((pass + 1))
    else
        fail=$((fail + 1))
        printf 'FAIL %s %s\nwanted:\n%s\ngot:\n%s\n' "$name" "$*" "$want" "$got"
    fi
}

# The device check: due at 1 are Timing=1 and Timing=2, not Timing=3; the mute goes round the
# USB-class restart only.
ini timing <<'T'
[dev0]
Timing=1
ID=USB\VID_1A86&PID_7523
Type=0
[dev1]
Timing=2
ID=USB\VID_8087&PID_0A2A
Type=1
[dev2]
Timing=3
ID=PCI\VEN_8086&DEV_24FD
Type=2
T
run timing 'audio: mute 0 -> 1
setupapi: USB\VID_1A86&PID_7523 disabled
setupapi: USB\VID_1A86&PID_7523 running
audio: mute 1 -> 0
setupapi: USB\VID_8087&PID_0A2A disabled
setupapi: USB\VID_8087&PID_0A2A running
exit 0' 1

# The health check: a running device is left alone, a device not in the table is passed over,
# and with Check=0 the running device is restarted, its saved mute state put back.
ini check <<'T'
[dev0]
Timing=1
ID=USB\VID_046D&PID_C52B
Type=0
Check=1
[dev1]
Timing=1
ID=USB\VID_FFFF&PID_FFFF
Type=0
[dev2]
Timing=1
ID=USB\VID_046D&PID_C52B
Type=0
Check=0
T
AUDIO_MUTE=1 run check 'audio: mute 1 -> 1
setupapi: USB\VID_046D&PID_C52B disabled
setupapi: USB\VID_046D&PID_C52B running
audio: mute 1 -> 1
exit 0' 1

# A failed lookup skips its section with exit code 1 but the mute is put back and the rest run:
# Check=0 on a device not in the table, and a status check that meets the long hardware ID.
ini fail <<'T'
[dev0]
Timing=1
ID=USB\VID_FFFF&PID_FFFF
Type=0
Check=0
[dev1]
Timing=1
ID=USB\VID_0C45&PID_6366
Type=4
[dev2]
Timing=1
ID=PCI\VEN_8086&DEV_24FD
Type=2
T
run fail 'audio: mute 0 -> 1
audio: mute 1 -> 0
setupapi: PCI\VEN_8086&DEV_24FD disabled
setupapi: PCI\VEN_8086&DEV_24FD running
exit 1' 1

# Skipped before any device is touched: an ID written as null, left out or too short to split,
# a Type outside 0..4, and any argument count but one.
ini id <<'T'
[dev0]
Timing=1
ID=null
Type=0
Check=0
[dev1]
Timing=1
Type=0
Check=0
[dev2]
Timing=1
ID=USB\VID_1A86
Type=0
Check=0
T
run id 'exit 0' 1
ini type <<'T'
[dev0]
Timing=2
ID=USB\VID_1A86&PID_7523
Type=5
Check=0
T
run type 'exit 0' 1
run timing 'exit 0'
run timing 'exit 0' 1 1

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
