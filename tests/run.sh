#!/usr/bin/env bash
# Builds everything and runs every test, with HOME and the registry in folders of the run's own.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
make -s -C "$root/stubs/win32"
dotnet build "$root/AlroZo.slnx" -nologo -v q
t=$(mktemp -d)
trap 'rm -rf "$t"' EXIT
mkdir -p "$t/reg" "$t/.mono"
# Mono's own config maps kernel32.dll to functions of its own; this user config sends the rest to the stand-in.
echo '<configuration><dllmap dll="i:kernel32.dll" target="libkernel32.so"/></configuration>' > "$t/.mono/config"
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
x=(); [ -n "${DISPLAY:-}" ] || x=(xvfb-run -a)
HOME="$t" MONO_REGISTRY_PATH="$t/reg" LD_LIBRARY_PATH="$root/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
  "${x[@]}" dotnet test "$root/AlroZo.slnx" --no-build -nologo "$@"
