#!/usr/bin/env bash
# Runs a command against the stand-in SRT interface: builds the stand-in device (SrtDevice/) and the
# pty modem-line shim (ptyshim/), makes two serial lines as socat pty pairs, the USB one and the
# ELM327 Bluetooth one, starts the stand-in on their far ends, then runs the command with LD_PRELOAD
# set and SRT_USB_PORT, SRT_BT_PORT and SRT_DEVICE_PASSWORD naming the library's ends and the
# device's password. Stops what it started when the command ends, and exits with its status.
# Usage: bash stubs/with-device.sh COMMAND [ARG...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=$(mktemp -d)
pids=()
stop() {
  kill "${pids[@]}" 2>/dev/null || true
  wait 2>/dev/null || true
  rm -rf "$run"
}
trap stop EXIT
gcc -shared -fPIC -O2 -o "$run/ptyshim.so" "$here/ptyshim/ptyshim.c" -ldl
mcs -nologo -out:"$run/SrtDevice.exe" "$here/SrtDevice/SrtDevice.cs"
password=$(od -An -N4 -tx1 /dev/urandom | tr -d ' \n')
for line in usb bt; do
  socat pty,raw,echo=0,link="$run/$line" pty,raw,echo=0,link="$run/$line-device" & pids+=($!)
  for _ in $(seq 50); do [ -e "$run/$line" ] && [ -e "$run/$line-device" ] && break; sleep 0.1; done
  # Keeps the library's end open, so that socat goes on when the library closes its port.
  sleep infinity <>"$run/$line" & pids+=($!)
done
mono "$run/SrtDevice.exe" usb "$run/usb-device" "$password" & pids+=($!)
mono "$run/SrtDevice.exe" elm "$run/bt-device" "$password" & pids+=($!)
export SRT_USB_PORT="$run/usb" SRT_BT_PORT="$run/bt" SRT_DEVICE_PASSWORD="$password"
LD_PRELOAD="$run/ptyshim.so" "$@"
