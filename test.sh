#!/bin/bash
# Builds the solution and runs every test under Mono (inside Xvfb, for the WinForms tests).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build HarborSupport.sln
export MONO_EVENTLOG_TYPE="local:$PWD/tests/bin/eventlog"
# The sc stand-in for the support utility's service control, with its services kept under tests/bin.
export PATH="$PWD/stubs/sc:$PATH" SC_STUB_DIR="$PWD/tests/bin/sc-services"
rm -rf "$SC_STUB_DIR"
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll "$@"
