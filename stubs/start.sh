#!/usr/bin/env bash
# Starts the program here: builds it if needed, makes the sample media if missing, starts the
# stand-in video server (stubs/VideoService) on 127.0.0.1, points the settings at it when they name
# no server, puts the stubs (explorer.exe) on PATH, and runs TalviLor.exe under Mono with the
# remaining arguments.
#   stubs/start.sh [--port N] [--rate BYTES_PER_SECOND] [PAGE_ADDRESS]
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
port=8765
rate=0
while [ $# -gt 0 ]; do
    case "$1" in
        --port) port="$2"; shift 2 ;;
        --rate) rate="$2"; shift 2 ;;
        *) break ;;
    esac
done
exe="$root/src/bin/Debug/net48/TalviLor.exe"
server="$root/stubs/VideoService/bin/Debug/net48/VideoService.exe"
[ -f "$exe" ] && [ -f "$server" ] || dotnet build "$root/TalviLor.slnx" -v quiet -nologo
[ -d "$root/stubs/media/demo1" ] || "$root/stubs/make-media.sh" "$root/stubs/media"

mono "$server" "$port" "$root/stubs/media" "$rate" &
server_pid=$!
trap 'kill $server_pid 2>/dev/null' EXIT

settings_dir="${XDG_CONFIG_HOME:-$HOME/.config}/TalviLor"
settings="$settings_dir/settings.json"
url="http://127.0.0.1:$port/"
mkdir -p "$settings_dir"
if [ ! -s "$settings" ]; then
    printf '{"ServerUrl":"%s"}' "$url" > "$settings"
elif ! grep -q '"ServerUrl":"' "$settings"; then
    sed -i "s#\"ServerUrl\":null#\"ServerUrl\":\"$url\"#" "$settings"
fi

export PATH="$root/stubs:$PATH"
export EXPLORER_CALLS="${EXPLORER_CALLS:-$settings_dir/explorer-calls.txt}"
mono "$exe" "$@"
