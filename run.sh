#!/usr/bin/env bash
# Builds everything into bin/. "bash run.sh test" then runs the tests; "bash run.sh start" starts
# the example host, which reads its input lines from standard input.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build VEngine.sln -nologo -v q
gcc -shared -fPIC -o bin/libVHook.so stubs/VHook.c
export MONO_IOMAP=all
case "${1:-}" in

  test) mono "$(dotnet nuget locals global-packages -l | sed 's/^[^/]*//')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" bin/VEngine.Tests.dll -noshadow ;;
  start) exec mono bin/Host.exe ;;
esac
