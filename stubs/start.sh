#!/bin/bash
# Starts TPManager as a service with the stand-ins, for a run in RUN_DIR (default /tmp/tp-run):
# Xvfb on $DISPLAY (default :77), a serial panel on /dev/ttyUSB7 (registry slot 0) fed from
# RUN_DIR/serial.feed, a USB panel (ID 0, EEPROM) fed from RUN_DIR/usb.feed, the registry and home
# in RUN_DIR, pointer output journaled to RUN_DIR/journal.txt, logs in RUN_DIR/log.
# Options through the environment: TP_ARGS (service start arguments, e.g. "VHIDMode"),
# TP_SERIAL_OPTS (serialpanel options, e.g. "-n" for no EEPROM). Source RUN_DIR/env to run the
# Calibrator against it. Stop with stubs/stop.sh RUN_DIR.
set -e
here=$(cd "$(dirname "$0")" && pwd)
bin=$here/../004_TPManager/bin/Debug/net48
run=${1:-/tmp/tp-run}
mkdir -p "$run/registry" "$run/home" "$run/log"
cat > "$run/env" <<END
export MONO_REGISTRY_PATH=$run/registry HOME=$run/home MONO_IOMAP=all DISPLAY=${DISPLAY:-:77}
export TP_JOURNAL=$run/journal.txt TP_USB_PANELS=$run/usb.feed,0,1
END
. "$run/env"
touch "$run/serial.feed" "$run/usb.feed"
[ -e "/tmp/.X11-unix/X${DISPLAY#:}" ] || { Xvfb "$DISPLAY" -screen 0 1024x768x24 >/dev/null 2>&1 & echo $! > "$run/xvfb.pid"; sleep 1; }
"$here/serialpanel" $TP_SERIAL_OPTS /dev/ttyUSB7 "$run/serial.feed" 2> "$run/serialpanel.log" &
echo $! > "$run/serialpanel.pid"
cd "$bin"
TP_SERIAL_PORT=/dev/ttyUSB7 TP_LOG_DIR="$run/log" csharp -r:GlobalCommon.dll "$here/setup-registry.cs"
LD_PRELOAD="$here/libptyshim.so" mono-service --no-daemon -l:"$run/tpmanager.lock" TPManager.exe $TP_ARGS > "$run/tpmanager.out" 2>&1 &
echo $! > "$run/tpmanager.pid"
