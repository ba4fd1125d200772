#!/usr/bin/env bash
# Stand-in serial devices (not real hardware): runs one command with a stand-in lift controller
# (/dev/ttyLIFT0) and a stand-in control unit (/dev/ttyCTRL0) plugged in. Needs root.
# In a private mount namespace an empty tmpfs covers /sys/class/tty, so that SerialPort.GetPortNames
# lists exactly these two ports; serial_devices.py serves them on pseudo-terminals. The links and
# the devices are gone when the command ends.
# Usage: stubs/serial/with-serial-devices.sh COMMAND [ARG...]
set -euo pipefail
if [ "${SERIAL_STANDIN_NAMESPACE:-}" != 1 ]; then
  exec env SERIAL_STANDIN_NAMESPACE=1 unshare --mount --propagation private bash "$0" "$@"
fi
here=$(cd "$(dirname "$0")" && pwd)
export SERIAL_LIFT=/dev/ttyLIFT0 SERIAL_CONTROL_UNIT=/dev/ttyCTRL0
export SERIAL_CONTROL_UNIT_MAC=${SERIAL_CONTROL_UNIT_MAC:-b8-27-eb-4d-52-49}
mount -t tmpfs stand-in-tty /sys/class/tty
mkdir -p /sys/class/tty/ttyLIFT0/device/tty /sys/class/tty/ttyCTRL0/device/tty
rm -f "$SERIAL_LIFT" "$SERIAL_CONTROL_UNIT"
exec 3< <(exec /usr/bin/python3 "$here/serial_devices.py" "$SERIAL_LIFT" lift "$SERIAL_CONTROL_UNIT" "control:$SERIAL_CONTROL_UNIT_MAC")
devices=$!
trap '{ kill $devices && wait $devices; } 2>/dev/null || true; rm -f "$SERIAL_LIFT" "$SERIAL_CONTROL_UNIT"' EXIT
read -r -t 10 ready <&3
set +e
"$@"
