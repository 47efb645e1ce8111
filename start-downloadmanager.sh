#!/usr/bin/env bash
# Starts the Download Manager (SSCMManager) with its install folder in the run folder (see README).
. "$(dirname "$0")/env.sh"
exec mono "$SSCMMANAGER" "$@"
