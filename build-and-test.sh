#!/usr/bin/env bash
# Builds the whole program (selrizo.slnx) and runs every test assembly with xunit's console
# runner under Mono, inside Xvfb for the add-in's windows. Prints "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build selrizo.slnx -c Debug -v q -nologo || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
tests=$(ls bin/Debug/*.Tests.dll)
xml=$(mktemp)
xvfb-run -a mono "$runner" $tests -noappdomain -parallel none -xml "$xml"
rc=$?
python3 - "$xml" <<'PY'
import sys, xml.etree.ElementTree as ET
r = ET.parse(sys.argv[1]).getroot()
p = sum(int(a.get("passed", 0)) for a in r.iter("assembly"))
f = sum(int(a.get("failed", 0)) + int(a.get("errors", 0)) for a in r.iter("assembly"))
print(f"{p} passed, {f} failed")
PY
exit $rc
