#!/usr/bin/env bash
# Builds both parts and runs every test: PvfLib with dotnet test, the launcher (net48) with xunit's console runner under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 002_PvfLib/example
dotnet test 002_PvfLib/tests
dotnet build 001_Launcher/tests
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" 001_Launcher/tests/bin/Debug/net48/S5A9Server.Tests.dll -noshadow
