#!/bin/sh
# Runs AlroZo (or, with --setup, AlroZoSetup) on a machine without Windows, as HOST.md describes:
# builds what is needed, seeds a sample "C:" drive and registry into a run folder (stubs/seed.sh),
# starts the stub server, points the Windows environment variables, Mono's registry and the Win32
# stand-ins at the run folder, and runs the program under Mono, on Xvfb when DISPLAY is unset.
#   stubs/start.sh [--fresh] [--setup] [program arguments]
#   --fresh   start from a new run folder (the sample programs come back, history and settings go)
#   --setup   run AlroZoSetup instead of AlroZo (its arguments, e.g. /update, follow)
# The run folder is $ALROZO_RUN (default: .run at the repository root); stand-in programs log to
# $ALROZO_RUN/stubs.log.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
fresh= setup=
while :; do
  case "$1" in
    --fresh) fresh=1; shift ;;
    --setup) setup=1; shift ;;
    *) break ;;
  esac
done
run=${ALROZO_RUN:-$root/.run}

# build (with the caller's HOME, where dotnet keeps its caches)
dotnet build "$root/AlroZo/AlroZo.csproj" -nologo -v q -clp:ErrorsOnly
[ -z "$setup" ] || dotnet build "$root/AlroZoSetup/AlroZoSetup.csproj" -nologo -v q -clp:ErrorsOnly
make -s -C "$root/stubs/win32"

[ -z "$fresh" ] || rm -rf "$run/C" "$run/home" "$run/registry" "$run/.seeded"
[ -e "$run/.seeded" ] || sh "$root/stubs/seed.sh" "$run"
run=$(cd "$run" && pwd)

# the stub server (update, notices, feedback) and its trusted certificate
if [ -x "$root/stubs/server/start" ]; then
  if [ -x "$root/stubs/server/setup.sh" ]; then "$root/stubs/server/setup.sh" || echo "stub server: certificate not trusted (run stubs/server/setup.sh as root)" >&2; fi
  ALROZO_SERVER=$(ALROZO_SERVER_DATA="$run/server" "$root/stubs/server/start") && export ALROZO_SERVER
fi

# Windows' environment, pointing into the sample drive
C=$run/C U=$run/C/Users/user
export HOME=$run/home MONO_REGISTRY_PATH=$run/registry ALROZO_DRIVE_C=$C ALROZO_STUB_LOG=$run/stubs.log
export SystemDrive=$C SystemRoot=$C/Windows windir=$C/Windows ProgramData=$C/ProgramData ALLUSERSPROFILE=$C/ProgramData
export ProgramFiles="$C/Program Files" ProgramW6432="$C/Program Files" CommonProgramFiles="$C/Program Files/Common Files"
export USERNAME=user USERPROFILE=$U PUBLIC=$C/Users/Public APPDATA=$U/AppData/Roaming LOCALAPPDATA=$U/AppData/Local
export TEMP=$U/AppData/Local/Temp TMP=$U/AppData/Local/Temp
# Mono's own config maps kernel32.dll to functions of its own; this user config (HOME above) sends
# the rest of kernel32.dll to the stand-in libkernel32.so (user32 and dwmapi resolve by name).
mkdir -p "$HOME/.mono"
echo '<configuration><dllmap dll="i:kernel32.dll" target="libkernel32.so"/></configuration>' > "$HOME/.mono/config"
export LD_LIBRARY_PATH=$root/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} PATH=$root/stubs/bin:$PATH

if [ -n "$setup" ]; then exe=$root/AlroZoSetup/bin/Debug/net48/AlroZoSetup.exe
else exe=$root/AlroZo/bin/Debug/net48/AlroZo.exe; fi
# Mono has no Windows folder to give for SpecialFolder.Windows (""), so the program's relative
# "Prefetch" (last-use times) resolves against the working folder: start in %windir%.
cd "$windir"
set -- env "ProgramFiles(x86)=$C/Program Files (x86)" "CommonProgramFiles(x86)=$C/Program Files (x86)/Common Files" mono "$exe" "$@"
# On Xvfb a window manager (openbox, when installed) gives Mono an active window, which the update and
# notice pop-ups wait for.
if [ -z "$DISPLAY" ]; then
  exec xvfb-run -a -s "-screen 0 1600x1000x24" sh -c '! command -v openbox >/dev/null || openbox & exec "$@"' sh "$@"
else exec "$@"; fi
