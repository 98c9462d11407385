#!/usr/bin/env bash
# Builds both parts and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test 002_PvfLib/tests
