#!/usr/bin/env bash
# Builds the whole program (selrizo.slnx) and runs every test class with xunit's console runner
# under Mono, inside Xvfb for the add-in's windows. Each class runs in a process of its own, as
# Mono's WinForms keeps one UI state per process. Prints "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build selrizo.slnx -c Debug -v q -nologo || exit 1
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=$(mktemp -d)
rc=0
for dir in tests/*/; do
  project=$(basename "$dir")
  for class in $(grep -ohE '^\s*public (sealed )?class \w+Tests\b' "$dir"*.cs | awk '{print $NF}' | sort -u); do
    # The tests write settings under the config folder: give each class a fresh one.
    XDG_CONFIG_HOME=$(mktemp -d) timeout 600 xvfb-run -a mono "$runner" "bin/Debug/$project.dll" \
      -noappdomain -parallel none -class "$project.$class" -xml "$out/$class.xml" || rc=1
  done
done
python3 - "$out" <<'PY'
import glob, sys, xml.etree.ElementTree as ET
p = f = 0
for x in glob.glob(sys.argv[1] + "/*.xml"):
    for a in ET.parse(x).getroot().iter("assembly"):
        p += int(a.get("passed", 0))
        f += int(a.get("failed", 0)) + int(a.get("errors", 0))
print(f"{p} passed, {f} failed")
PY
exit $rc
