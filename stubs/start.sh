#!/usr/bin/env bash
# Builds the launcher and the stand-ins, serves a small content folder with the update
# server stand-in on 127.0.0.1, and runs PrineNia from a fresh game folder against it.
# The primary api_url is a closed loopback port, so the launcher goes through the fallback.
set -euo pipefail
cd "$(dirname "$0")/.."
for p in src/PrineNia.csproj stubs/UpdateServer/UpdateServer.csproj stubs/Game/Game.csproj; do
  dotnet build -nologo -v q "$p"
done
work=$(mktemp -d)
mkdir -p "$work/content/data/maps" "$work/game"
cp stubs/Game/bin/Debug/net48/PelteNor_Game.exe "$work/content/"
echo "PelteNor sample content" > "$work/content/data/readme.txt"
printf 'map 1\n' > "$work/content/data/maps/map1.txt"
cp src/bin/Debug/net48/PrineNia.exe "$work/game/"
port=${PORT:-18080}
cat > "$work/game/launcher_config.json" <<JSON
{"api_url":"http://127.0.0.1:1","fallback_api_url":"http://127.0.0.1:$port","game_executable":"PelteNor_Game.exe","launch_args":"--from-launcher"}
JSON
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe "$work/content" "$port" &
server=$!
trap 'kill "$server"' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
cd "$work/game"
if [ -n "${DISPLAY:-}" ]; then
  MONO_IOMAP=all mono PrineNia.exe
else
  MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono PrineNia.exe
fi
for _ in $(seq 50); do [ -f game_started.txt ] && break; sleep 0.2; done
echo "Game folder: $work/game"
find . -type f | sort
cat game_started.txt
