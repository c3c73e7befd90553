#!/usr/bin/env bash
# For the Genesys Cloud stand-in (stubs/GenesysCloud): the connector derives https://api.X from
# its https://login.X authorization URL, so both names point at loopback addresses here, and the
# stand-in's self-signed certificate for them is made once and trusted in the system store
# (which .NET on Linux reads). Idempotent; run as root.
set -euo pipefail
CRT=/usr/local/share/ca-certificates/brarolio-genesys.crt
KEY=/etc/ssl/private/brarolio-genesys.key

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    apt-get update
    apt-get install -y openssl ca-certificates
fi

for entry in "127.0.0.81 login.genesys.test" "127.0.0.82 api.genesys.test"; do
    grep -qxF "$entry" /etc/hosts || echo "$entry" >> /etc/hosts
done

if [ ! -s "$CRT" ] || [ ! -s "$KEY" ]; then
    mkdir -p "$(dirname "$CRT")" "$(dirname "$KEY")"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=genesys.test" \
        -addext "subjectAltName=DNS:login.genesys.test,DNS:api.genesys.test" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$KEY" -out "$CRT" 2>/dev/null
    chmod 600 "$KEY"
fi
update-ca-certificates >/dev/null
