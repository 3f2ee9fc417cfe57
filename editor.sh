#!/bin/sh
# Does the editor's part for the project's two editor tools (the editor's menu would start them):
#   ./editor.sh docs NAMESPACE FOLDER       the Markdown docs of the game's classes in NAMESPACE,
#                                           written to FOLDER/NAMESPACE.md
#   ./editor.sh content [SERVER_OPTIONS...] starts the game server stand-in on loopback (port 5180;
#                                           options as for start.sh, e.g. --content FILE) and rebuilds
#                                           the bundled content from it: src/StreamingAssets/
#                                           LocalCMSData.json and LocalCMSVersion.json, and
#                                           src/Common/Resources/PrelocalisedStrings/PrelocalisedStrings.json
set -e
cd "$(dirname "$0")"
WORK="${TMPDIR:-/tmp}/game-editor"
OUT="$WORK/build"
mkdir -p "$WORK"
dotnet build host/Host.csproj --artifacts-path "$OUT" -nologo -v q -clp:NoSummary
case "$1" in
docs)
	shift
	dotnet "$OUT/bin/Host/debug/Host.dll" --editor docs "$@" ;;
content)
	shift
	. stubs/GameServer/serve.sh
	serve "$WORK/server.log" "$@"
	dotnet "$OUT/bin/Host/debug/Host.dll" --editor content http://127.0.0.1:5180/content src ;;
*)
	echo "usage: ./editor.sh docs NAMESPACE FOLDER | ./editor.sh content [SERVER_OPTIONS...]" >&2; exit 2 ;;
esac
