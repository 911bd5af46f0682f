#!/usr/bin/env bash
# Starts the launcher on this machine with what it needs from stubs/: the stand-in CDN first
# (built by make_cdn.py, served by cdn_server.py on localhost), then FensaNia.exe built with
# MelsaTecCdn pointing at it and the WScript.Shell stand-in, run by Mono with stubs/bin
# (explorer.exe, powershell.exe) on PATH.
#   bash stubs/start.sh [EXE] [ARGS...]     EXE defaults to the freshly built out/FensaNia.exe (setup)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
repo=$(dirname "$here")
port=${FENSANIA_PORT:-8765}
cdn=${FENSANIA_CDN_DIR:-/tmp/fensania-cdn}
[ -f "$cdn/launcher/catalog.json" ] || python3 "$here/make_cdn.py" "$cdn" --port "$port"
if ! (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null; then
  nohup python3 "$here/cdn_server.py" "$cdn" "$port" >"$cdn.log" 2>&1 &
  sleep 1
fi
dotnet build "$repo/src/FensaNia.csproj" -c Release -v q -nologo -p:StandIns=true \
  "-p:MelsaTecCdn=http://localhost:$port/" -o "$repo/out" >/dev/null
export PATH="$here/bin:$PATH:$HOME/.dotnet/tools" MONO_IOMAP=all
exe=${1:-$repo/out/FensaNia.exe}
[ $# -gt 0 ] && shift
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; else exec xvfb-run -a mono "$exe" "$@"; fi
