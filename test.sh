#!/usr/bin/env bash
# Compila tudo e roda os testes sob o mono; termina com "N passed, N failed".
set -eu
cd "$(dirname "$0")"
dotnet build MicroFlow.slnx -nologo -v q
bin=tests/torrelio.MicroFlow.Tests/bin
# O runner vai para bin/, pois a Engine procura os componentes e os handlers na pasta do programa.
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.{console.exe,console.exe.config,runner.*.dll} $bin/
results=$bin/results.xml
rm -f "$results"
mono $bin/xunit.console.exe $bin/torrelio.MicroFlow.Tests.dll -noshadow -appdomains denied -xml "$results" &
runner_pid=$!
# As threads da Engine e do Agent continuam depois dos testes: o runner é encerrado quando o resultado está escrito.
for _ in $(seq 600); do
    kill -0 $runner_pid 2>/dev/null || break
    if [ -s "$results" ]; then sleep 2; kill $runner_pid 2>/dev/null || true; break; fi
    sleep 1
done
wait $runner_pid || true
python3 - "$results" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
failed = int(a.get('failed')) + int(a.get('errors'))
print(f"{a.get('passed')} passed, {failed} failed, {a.get('skipped')} skipped")
sys.exit(1 if failed or a.get('total') == '0' else 0)
PY
