#!/usr/bin/env bash
# Starts CallaTo.exe under Mono against the stubs: the stub update server (stubs/UpdateServer, also
# crashreport.php and the login port) publishes a small game folder with the game stand-in
# (stubs/Game) on http://127.0.0.1:8480/launcher/, login port 8481. Needs DISPLAY (e.g. Xvfb).
# Arguments go to CallaTo.exe; the stub keeps running for the installed launcher until Ctrl-C.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build IxnoFen.slnx -c Release -nologo -v q
work=${TMPDIR:-/tmp}/ixnofen-stub port=8480
game=$work/game
mkdir -p "$game/Data/Local/Eng" "$game/Data/Player"
cp stubs/Game/bin/Release/net48/IxnoFen.exe "$game/"
for f in Local/Eng/Text.bmd Local/Eng/Dialog.bmd Player/Player.bmd Main.dat; do [ -f "$game/Data/$f" ] || head -c 65536 /dev/urandom > "$game/Data/$f"; done
mono stubs/UpdateServer/bin/Release/net48/UpdateServer.exe --port $port --status-port $((port + 1)) --game "$game" \
    --launcher src/bin/Release/net48/CallaTo.exe --reports "$work/reports" &
stub=$!
trap 'kill $stub' EXIT
export MONO_IOMAP=all IXNOFEN_BASE_URL=http://127.0.0.1:$port/launcher/ IXNOFEN_CRASH_URL=http://127.0.0.1:$port/api/crashreport.php
export IXNOFEN_STATUS_HOST=127.0.0.1 IXNOFEN_STATUS_PORT=$((port + 1))
until (exec 3<> /dev/tcp/127.0.0.1/$port) 2> /dev/null; do kill -0 $stub; sleep 0.2; done
mono src/bin/Release/net48/CallaTo.exe "$@" &
wait $stub
