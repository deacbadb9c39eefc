#!/usr/bin/env bash
# Starts the stub website on a free loopback port and the launcher against it, in a game folder of
# its own. The folder is kept between runs (FENSARO_RUN, default /tmp/fensaro-run), so a second start
# sees what the first one installed. Stopping the launcher stops the site. The game stand-in
# (stubs/game) is built into the site's game files, so the launcher installs it like any other file.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run=${FENSARO_RUN:-/tmp/fensaro-run}
export MONO_IOMAP=all

dotnet build "$top/src/Launcher.csproj" -nologo -v q -clp:ErrorsOnly
mkdir -p "$run/game"
[ -d "$run/site" ] || cp -r "$top/stubs/site/data" "$run/site"
cp -r "$top/src/bin/Debug/net48/." "$run/game/"
cc -O2 -o "$run/site/game-files/MSK.exe" "$top/stubs/game/msk.c"

rm -f "$run/port"
python3 "$top/stubs/site/site.py" --data "$run/site" --port-file "$run/port" "$@" &
site=$!
trap 'kill $site 2>/dev/null' EXIT
for _ in $(seq 50); do [ -s "$run/port" ] && break; sleep 0.1; done
printf '[Server]\nBaseUrl=http://127.0.0.1:%s\n' "$(cat "$run/port")" > "$run/game/LauncherConfig.ini"
echo "site: http://127.0.0.1:$(cat "$run/port") (data in $run/site), game folder: $run/game"

# A download can't carry Linux's exec bit, which Windows doesn't need: the installed game gets it here.
(while :; do [ -f "$run/game/MSK.exe" ] && [ ! -x "$run/game/MSK.exe" ] && chmod +x "$run/game/MSK.exe"; sleep 0.5; done) &
watcher=$!
trap 'kill $site $watcher 2>/dev/null' EXIT

cd "$run/game"
if [ -n "${DISPLAY:-}" ]; then mono "FensaRo Launcher.exe"; else xvfb-run -a mono "FensaRo Launcher.exe"; fi
