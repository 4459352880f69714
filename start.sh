#!/usr/bin/env bash
# Builds the launcher with the game stand-in under Game/, starts the update-server stand-in, publishes
# that build as release VERSION (default 1.0.0, the installed version) and starts the launcher from the
# install folder ($WELRETEC_INSTALL, default install/), which the first start copies from the build.
# Usage (as root): bash start.sh [VERSION]
set -euo pipefail
cd "$(dirname "$0")"
version=${1:-1.0.0}
build=$PWD/build
install=${WELRETEC_INSTALL:-$PWD/install}

dotnet build src/Welretec.csproj -o "$build" -nologo -v q
dotnet build stubs/WelretecGame/WelretecGame.csproj -o "$build/Game" -nologo -v q
[ -d "$install" ] || cp -r "$build" "$install"
bash stubs/update-server/start.sh
bash stubs/update-server/publish.sh "$build" "$version"
if [ -n "${DISPLAY:-}" ]; then
    mono "$install/Welretec.exe"
else
    xvfb-run -a mono "$install/Welretec.exe"
fi
