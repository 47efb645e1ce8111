#!/usr/bin/env bash
# Starts DisplayStatus with the example install and the stand-ins (see README).
. "$(dirname "$0")/env.sh"
exec mono "$ds/src/DisplayStatus/bin/Debug/net48/DisplayStatus.exe" "$@"
