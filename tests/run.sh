#!/usr/bin/env bash
# Installs what the tests need, builds the app and the turn server's stand-in, and runs the browser tests.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ ! -x /usr/bin/chromium ]; then
    apt-get update && apt-get install -y chromium
fi
(cd tests && npm ci)
dotnet build src
dotnet build stubs/TurnosApi
node --test tests/
