#!/usr/bin/env bash
# Makes the SMTP stand-in's self-signed certificate for localhost (certs/, once) and trusts it
# machine-wide with update-ca-certificates, whose Mono hook puts it into Mono's store. Needs root.
# Each certificate gets a subject of its own: Mono's store finds an issuer by subject.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/certs"
if [ ! -f "$here/certs/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=SMTP stand-in $(date +%s%N)/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$here/certs/key.pem" -out "$here/certs/cert.pem" 2>/dev/null
fi
fingerprint=$(openssl x509 -noout -fingerprint -sha1 -in "$here/certs/cert.pem" | tr -dc 'A-F0-9' | head -c 16)
cp "$here/certs/cert.pem" "/usr/local/share/ca-certificates/smtp-standin-$fingerprint.crt"
update-ca-certificates >/dev/null
