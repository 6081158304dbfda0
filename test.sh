#!/bin/bash
# Builds everything (the stand-ins in stubs/ included) and runs the tests under Xvfb, each run with
# its own registry and home. Prints "N passed, N failed" last and exits with dotnet test's code.
set -o pipefail
cd "$(dirname "$0")" || exit 1
dotnet build TouchPanel.slnx || exit 1
run=$(mktemp -d /tmp/tp-test.XXXXXX)
export TMPDIR="$run"
mkdir -p "$run/registry" "$run/home"
xvfb-run -a -s "-screen 0 1024x768x24" dotnet test tests/Tests.csproj --no-build \
    -e MONO_REGISTRY_PATH="$run/registry" -e HOME="$run/home" -e MONO_IOMAP=all \
    -e LD_PRELOAD="$PWD/stubs/libptyshim.so" -e TP_RUN_DIR="$run" \
    --logger "console;verbosity=normal" 2>&1 | tee "$run/test.log"
rc=$?
passed=$(grep -c '^\s*Passed ' "$run/test.log")
failed=$(grep -c '^\s*Failed ' "$run/test.log")
echo "$passed passed, $failed failed"
exit $rc
