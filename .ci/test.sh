#!/usr/bin/env bash
# The README's test command: installs and starts what the tests need on this machine (each
# service's script in .ci/services/), then builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
for service in .ci/services/*.sh; do
    [ -e "$service" ] || continue
    echo "== $service"
    bash "$service"
done
dotnet build BraroLio.sln
log=$(mktemp)
status=0
dotnet test BraroLio.sln --no-build 2>&1 | tee "$log" || status=$?
passed=$(grep -oP 'Passed:\s*\K\d+' "$log" | awk '{s+=$1} END {print s+0}')
failed=$(grep -oP 'Failed:\s*\K\d+' "$log" | awk '{s+=$1} END {print s+0}')
echo "$passed passed, $failed failed"
exit $status
