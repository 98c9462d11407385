#!/usr/bin/env bash
# Builds both parts and runs every test: PvfLib with dotnet test, the launcher (net48) with xunit's console runner under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PvfLib/example
dotnet test PvfLib/tests
dotnet build ServerLauncher/tests
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" ServerLauncher/tests/bin/Debug/net48/S5A9Server.Tests.dll -noshadow
