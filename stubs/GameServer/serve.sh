# Sourced by start.sh and editor.sh (from the repository's root, with OUT the build folder):
# "serve LOG [SERVER_OPTIONS...]" builds the game server stand-in, starts it in the background on
# loopback port 5180 with those options and its output in LOG, stops it when the calling script
# ends, and returns once it listens.
serve() {
	LOG="$1"
	shift
	dotnet build stubs/GameServer/GameServer.csproj --artifacts-path "$OUT" -nologo -v q -clp:NoSummary
	rm -f "$LOG"
	dotnet "$OUT/bin/GameServer/debug/GameServer.dll" --port 5180 "$@" > "$LOG" 2>&1 &
	SERVER=$!
	trap 'kill $SERVER 2>/dev/null' EXIT INT TERM
	i=0
	until grep -q listening "$LOG" 2>/dev/null; do
		i=$((i + 1))
		if [ $i -gt 300 ] || ! kill -0 $SERVER 2>/dev/null; then echo "the server did not start; see $LOG" >&2; exit 1; fi
		sleep 0.1
	done
}
