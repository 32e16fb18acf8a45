#!/usr/bin/env bash
# Builds the launcher, the tests and the stubs, then runs the xunit tests under Mono.
# Needs a display (DISPLAY, e.g. Xvfb): Mono's WinForms can't start without one.
# Extra arguments go to the xunit console runner (e.g. -class IxnoFen.Tests.LTests).
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
dotnet build IxnoFen.slnx -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"

work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
export MONO_IOMAP=all
# Mono keeps the Windows registry under $HOME: a scratch home keeps the tests' writes out of the real one.
export HOME="$work/home"
mkdir -p "$HOME"

# The stub update server (stubs/UpdateServer: also crashreport.php and the login port) publishes a
# small game folder on loopback ports; the IXNOFEN_* settings point the launcher code at it.
game="$work/game"
mkdir -p "$game/Data/Local/Eng" "$game/Data/Player"
cp stubs/Game/bin/Release/net48/IxnoFen.exe "$game/"
for f in Local/Eng/Text.bmd Local/Eng/Dialog.bmd Player/Player.bmd Main.dat; do head -c 65536 /dev/urandom > "$game/Data/$f"; done
port=$((20000 + RANDOM % 20000))
mono stubs/UpdateServer/bin/Release/net48/UpdateServer.exe --port $port --status-port $((port + 1)) --game "$game" \
    --launcher src/bin/Release/net48/CallaTo.exe --reports "$work/reports" > "$work/stub.log" 2>&1 &
stub=$!
trap 'rm -rf "$work"; kill $stub' EXIT
export IXNOFEN_BASE_URL=http://127.0.0.1:$port/launcher/ IXNOFEN_CRASH_URL=http://127.0.0.1:$port/api/crashreport.php
export IXNOFEN_STATUS_HOST=127.0.0.1 IXNOFEN_STATUS_PORT=$((port + 1))
until (exec 3<> /dev/tcp/127.0.0.1/$port) 2> /dev/null; do kill -0 $stub; sleep 0.2; done

rc=0
mono "$runner" "$root/tests/IxnoFen.Tests/bin/Release/net48/IxnoFen.Tests.dll" -parallel none "$@" | tee "$work/out.txt" || rc=$?
# The closing line in the plain "N passed, N failed" form.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$work/out.txt" | tail -1 |
    { read -r t e f && echo "$((t - f)) passed, $((f + e)) failed"; } || true
exit $rc
