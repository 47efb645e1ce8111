#!/usr/bin/env bash
# Runs SSCMRegister with its arguments, in the current folder, against the run folder's Download Manager (see README).
. "$(dirname "$0")/env.sh"
exec mono "$SSCMREGISTER" "$@"
