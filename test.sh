#!/usr/bin/env bash
# Builds everything, then runs every test project under tests/: net10.0 ones with dotnet test,
# net48 ones with xunit's console runner under Mono (inside Xvfb when no display is set).
set -uo pipefail
cd "$(dirname "$0")"
./build.sh || exit 1
export MONO_IOMAP=all
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner=$(ls "$packages"/xunit.runner.console/*/tools/net48/xunit.console.exe 2>/dev/null | tail -1)
xrun=(); [ -z "${DISPLAY:-}" ] && xrun=(xvfb-run -a)
passed=0; failed=0; status=0
for proj in tests/*/*.csproj; do
  dir=$(dirname "$proj"); name=$(basename "$proj" .csproj)
  if grep -q '<TargetFramework>net48<' "$proj"; then
    out=$("${xrun[@]}" mono "$runner" "$dir/bin/Debug/net48/$name.dll" -noshadow -parallel none 2>&1) || status=1
    echo "$out"
    line=$(echo "$out" | grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' | tail -1)
    t=$(echo "$line" | grep -oE 'Total: [0-9]+' | grep -oE '[0-9]+')
    e=$(echo "$line" | grep -oE 'Errors: [0-9]+' | grep -oE '[0-9]+')
    f=$(echo "$line" | grep -oE 'Failed: [0-9]+' | grep -oE '[0-9]+')
    [ -z "$line" ] && { status=1; e=1; t=0; f=0; }
  else
    out=$(dotnet test "$proj" --no-build -nologo 2>&1) || status=1
    echo "$out"
    f=$(echo "$out" | grep -oE 'Failed: +[0-9]+' | grep -oE '[0-9]+' | tail -1)
    p=$(echo "$out" | grep -oE 'Passed: +[0-9]+' | grep -oE '[0-9]+' | tail -1)
    e=0; f=${f:-0}; t=$(( ${p:-0} + f ))
    [ -z "${p:-}" ] && { status=1; e=1; }
  fi
  passed=$((passed + t - f)); failed=$((failed + f + e))
done
echo "tests: $passed passed, $failed failed"
exit $status
