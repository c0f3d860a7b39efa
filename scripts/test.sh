#!/usr/bin/env bash
# The one command that builds everything and runs the tests: it installs and starts the local
# services first (scripts/start-services.sh).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
bash "$root/scripts/start-services.sh"
dotnet test "$root/BusinessCentralAgent.slnx"
