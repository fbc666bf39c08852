#!/usr/bin/env bash
# Starts a program of bin/ under Mono, from bin/ as its install folder:
#   ./start.sh ScannerStartup | EnvironmentConfig | Update | "NORVOVAN-CA Plugin"
# It puts the scanner's language files where LanguageOption reads them, puts stubs/ on PATH (SchTasks.exe)
# and uses xvfb-run when there is no display.
top=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all PATH="$top/stubs:$PATH"
lang="${XDG_CONFIG_HOME:-$HOME/.config}/VNPT/SCANNER/CAs"
mkdir -p "$lang" && cp -n "$top"/bin/Language/* "$lang"/
cd "$top/bin" || exit 1
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a mono "$1.exe" "${@:2}"
fi
exec mono "$1.exe" "${@:2}"
