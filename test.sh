#!/usr/bin/env bash
# Compila tudo e roda os testes sob o mono; termina com "N passed, N failed".
set -eu
cd "$(dirname "$0")"
dotnet build MicroFlow.slnx -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
status=0
mono "$runner" tests/torrelio.MicroFlow.Tests/bin/torrelio.MicroFlow.Tests.dll -noshadow -xml tests/torrelio.MicroFlow.Tests/bin/results.xml || status=$?
python3 - tests/torrelio.MicroFlow.Tests/bin/results.xml <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors'))} failed, {a.get('skipped')} skipped")
PY
exit $status
