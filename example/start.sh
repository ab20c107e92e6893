#!/usr/bin/env bash
# Starts the Key Vault stand-in with fresh certificates, waits until it answers, then the example
# on http://localhost:5080. Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
trap 'kill 0' EXIT
bash stubs/KeyVault/start.sh &
until curl -sk -o /dev/null https://localhost:5443/secrets/oidc-signing; do sleep 1; done
dotnet run --project example
