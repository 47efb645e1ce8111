#!/usr/bin/env bash
# Builds everything, then runs the tests under Xvfb with the stand-ins, in a fresh run folder.
set -e
cd "$(dirname "$0")"
bash build.sh
export RUN_DIR=$PWD/run/test
rm -rf "$RUN_DIR"
. ./env.sh
set +e
# A window manager, as on a desktop: Mono raises Form.Activated only under one.
xvfb-run -a -s "-screen 0 1280x1024x24" sh -c 'openbox >/dev/null 2>&1 & sleep 1; exec "$@"' run \
	mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
	tests/bin/Debug/net48/Tests.dll -parallel none -xml "$RUN_DIR/results.xml" "$@"
status=$?
python3 - "$RUN_DIR/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), int(a.get('failed')) + int(a.get('errors')), a.get('skipped')))
PY
exit $status
