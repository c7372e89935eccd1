#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
dotnet build stubs/engine/Engine.csproj -nologo -v q
bash stubs/build.sh
# %APPDATA% and Mono's certificate store live in bin/appdata for the run; the telemetry stand-in's
# certificate is trusted there.
export XDG_CONFIG_HOME=$PWD/bin/appdata
rm -rf "$XDG_CONFIG_HOME"; mkdir -p "$XDG_CONFIG_HOME"
cert-sync --quiet --user stubs/bin/cert.pem
runner=$(ls "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
mono "$runner" bin/Tests.dll -noshadow -noappdomain | tee bin/tests.log
awk '/Total:/ { gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:") f = $(i+1) } } END { print "tests: " t - f " passed, " f " failed" }' bin/tests.log
