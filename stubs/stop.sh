#!/bin/bash
# Stops what stubs/start.sh started for RUN_DIR (default /tmp/tp-run).
run=${1:-/tmp/tp-run}
for p in tpmanager serialpanel xvfb; do
    [ -f "$run/$p.pid" ] && kill "$(cat "$run/$p.pid")" 2>/dev/null && sleep 2
    rm -f "$run/$p.pid"
done
exit 0
