#!/usr/bin/env bash
# Starts the Jalrira agent stand-in (build it first with ./build.sh). The program's "is Jalrira
# running" checks look for an executable file named jalrira*.exe and a process named Jalrira, so
# the managed JalriraAgent.exe is bundled with the Mono runtime (mkbundle) into a native Jalrira.exe.
# Arguments: --refuse answers every request with an error reply.
set -euo pipefail
cd "$(dirname "$0")"
exe=bin/Debug/net48/JalriraAgent.exe
bundle=bin/Jalrira.exe
if [ ! -e "$bundle" ] || [ "$exe" -nt "$bundle" ]; then
  mkbundle --simple -o "$bundle" "$exe" -L /usr/lib/mono/4.5 \
    --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config >/dev/null
fi
exec "$bundle" "$@"
