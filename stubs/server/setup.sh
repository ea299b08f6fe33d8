#!/usr/bin/env bash
# TLS setup of the stand-in server (run as root, idempotent): a self-signed certificate for 127.0.0.1
# and localhost in .run/, added to the machine's trust store and Mono's. DNS:127.0.0.1 is listed too,
# since Mono matches an address only against DNS names.
set -euo pipefail
run="$(cd "$(dirname "$0")/../.." && pwd)/.run"
need=()
command -v python3 >/dev/null || need+=(python3)
command -v openssl >/dev/null || need+=(openssl)
command -v update-ca-certificates >/dev/null || need+=(ca-certificates)
[ -x /usr/bin/cert-sync ] || need+=(ca-certificates-mono)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
mkdir -p "$run"
if [ ! -s "$run/stub-cert.pem" ] || [ ! -s "$run/stub-key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:127.0.0.1" \
    -keyout "$run/stub-key.pem" -out "$run/stub-cert.pem" 2>/dev/null
fi
dst=/usr/local/share/ca-certificates/alrozo-stub.crt
if ! cmp -s "$run/stub-cert.pem" "$dst"; then
  cp "$run/stub-cert.pem" "$dst"
  update-ca-certificates >/dev/null
  # Mono's cert-sync drops a renewed certificate with the same subject in that pass; a second sync adds it
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
