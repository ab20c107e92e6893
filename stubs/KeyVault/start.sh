#!/usr/bin/env bash
# Starts the Key Vault stand-in with fresh certificates: a self-signed signing and encryption
# certificate with their keys, each written base64 (PKCS#12, no password) into secrets/ as
# oidc-signing and oidc-encryption, served on https://localhost:5443.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p secrets
for secret in oidc-signing:digitalSignature oidc-encryption:keyEncipherment; do
  name=${secret%%:*}
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$name" -addext "keyUsage=${secret#*:}" \
    -keyout secrets/key.pem -out secrets/cert.pem 2>/dev/null
  openssl pkcs12 -export -inkey secrets/key.pem -in secrets/cert.pem -passout pass: | base64 -w0 > "secrets/$name"
done
rm secrets/key.pem secrets/cert.pem
# On Linux this exits non-zero for the OpenSSL side, yet .NET clients then trust the certificate.
dotnet dev-certs https --trust >/dev/null 2>&1 || true
exec dotnet run -- --urls https://localhost:5443 --SecretsFolder secrets
