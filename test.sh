#!/usr/bin/env bash
# Builds the whole solution (every project, every target) and runs every test. The tests that run
# the connector need the Samba AD DC stand-in, which this starts, and the host name that the
# console's settings give the cloud stand-in (local.aldanex.local) on loopback.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.sln -nologo -v q
bash stubs/samba/ad-dc.sh start
eval "$(bash stubs/samba/ad-dc.sh env)"
grep -q "local.aldanex.local" /etc/hosts || echo "127.0.0.1 local.aldanex.local" >> /etc/hosts
dotnet test Security.sln --no-build -nologo
