#!/usr/bin/env bash
# Starts the Jalrira agent stand-in (build it first with ./build.sh). The program's "is Jalrira
# running" checks look for an executable file named jalrira*.exe and a process named Jalrira, so
# the managed JalriraAgent.exe is bundled with the Mono runtime (mkbundle) into a native Jalrira.exe.
# It is also put where the program reads its version (JalriraUtils.GetVersion): as
# Jalrira-<version>.exe three folders above the folders that the README starts the system UI and
# the example page from, as in the installed layout. JALRIRA_VERSION picks the version (1.0.0).
# Arguments: --refuse answers every request with an error reply.
set -euo pipefail
cd "$(dirname "$0")"
exe=bin/Debug/net48/JalriraAgent.exe
bundle=bin/Jalrira.exe
if [ ! -e "$bundle" ] || [ "$exe" -nt "$bundle" ]; then
  mkbundle --simple -o "$bundle" "$exe" -L /usr/lib/mono/4.5 \
    --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config >/dev/null
fi
for app in ../../002_WinSystemUI ../../examples/ExamplePage; do
  rm -f "$app"/Jalrira-*.exe
  ln -f "$bundle" "$app/Jalrira-${JALRIRA_VERSION:-1.0.0}.exe"
done
exec "$bundle" "$@"
