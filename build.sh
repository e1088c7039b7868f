#!/usr/bin/env bash
# Builds the native stand-ins in stubs/ (those with a Makefile) and the whole solution.
set -euo pipefail
cd "$(dirname "$0")"
for mk in stubs/*/Makefile; do
  [ -e "$mk" ] && make -s -C "$(dirname "$mk")"
done
dotnet build Program.sln -nologo -v q -clp:ErrorsOnly
