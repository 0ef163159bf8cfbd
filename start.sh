#!/usr/bin/env bash
# Builds and starts the installer under Xvfb with the stand-ins from stubs/: the modpack API (modpack_api.py),
# ipconfig (ipconfig) and the game launcher (TLauncher.exe), laid where the program looks for it.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
port=${MODPACK_API_PORT:-8765}
dotnet build "$root/src" >/dev/null
python3 "$root/stubs/modpack_api.py" "$port" &
api=$!
trap 'kill $api' EXIT
launcher="${XDG_CONFIG_HOME:-$HOME/.config}/.minecraft" # ApplicationData under Mono
mkdir -p "$launcher"
cp "$root/stubs/TLauncher.exe" "$launcher/"
cd "$root/src/bin/Debug/net48"
PATH="$root/stubs:$PATH" MODPACK_API_URL="http://127.0.0.1:$port/api/modpack" xvfb-run -a mono ModInstaller.exe
