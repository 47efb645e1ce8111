#!/usr/bin/env bash
# Starts DisplayStatus with the example install and the stand-ins (see README); without arguments
# the stand-in recording server runs beside it until DisplayStatus ends.
. "$(dirname "$0")/env.sh"
if [ $# -eq 0 ]; then
	mono "$ds/stubs/RecordingServer/bin/Debug/net48/RecordingServer.exe" "$INSTALL/RecordingServer.settings" &
	trap "kill $! 2>/dev/null" EXIT
fi
mono "$ds/src/DisplayStatus/bin/Debug/net48/DisplayStatus.exe" "$@"
