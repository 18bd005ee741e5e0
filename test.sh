#!/usr/bin/env bash
# Builds the whole solution (every project, every target) and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.sln -nologo -v q
dotnet test Security.sln --no-build -nologo
