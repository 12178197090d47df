#!/bin/sh
# Builds everything, then runs the tests under Mono on the Windows stand-in (stubs/), with the
# registry and the settings of this run kept in a folder of their own.
set -e
cd "$(dirname "$0")"
dotnet build tests/tests.csproj -nologo -v q
RUNNER="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export HOME="$(mktemp -d)"
export MONO_REGISTRY_PATH="$HOME/registry" MONO_IOMAP=all
export LD_LIBRARY_PATH="$PWD/build/tests${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec xvfb-run -a mono --config "$PWD/stubs/mono.config" "$RUNNER" build/tests/tests.dll -noshadow "$@"
