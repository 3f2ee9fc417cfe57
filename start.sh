#!/bin/sh
# Starts the game: builds the host and the game server stand-in, starts the server in the background
# on loopback (port 5180, where src/StreamingAssets/Config.json points), runs the host from the
# Bootstrap scene, and stops the server when the host ends. Typed lines go to the game: "look" (the
# buttons a tap reaches, with their index among those of their name, the other things a touch
# reaches, a spell's path, the item a hint marks, the images the game chose and the texts shown, each
# with its place "@X,Y"), "tap NAME N" (the N-th button of that name, from 0), "tap @X,Y" (a screen
# point),
# "drag NAME DX DY" (from that object's place, or a text shown that reads NAME, by DX, DY screen
# pixels), "drag @X,Y DX DY", "back", "pause SECONDS", "wait SECONDS", "quit".
# Usage: ./start.sh [DATA_FOLDER [SERVER_OPTIONS...]]   (the player's profile and the server's players
# are kept in DATA_FOLDER; the options go to the server: --content FILE, --min-app-version VERSION)
set -e
cd "$(dirname "$0")"
DATA="${1:-${TMPDIR:-/tmp}/game-start}"
OUT="$DATA/build"
[ $# -gt 0 ] && shift
mkdir -p "$DATA"
dotnet build host/Host.csproj --artifacts-path "$OUT" -nologo -v q -clp:NoSummary
. stubs/GameServer/serve.sh
serve "$DATA/server.log" --data "$DATA/server" "$@"
dotnet "$OUT/bin/Host/debug/Host.dll" "$DATA"
