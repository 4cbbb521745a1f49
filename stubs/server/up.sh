#!/usr/bin/env bash
# Brings up the stand-in download server (nginx.conf) when it is not running: points
# downloads.example at this machine in /etc/hosts, makes a certificate for it on the first start
# and has the system and Mono trust it, then starts nginx on this folder. Needs root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/run" "$here/files"
grep -q '[[:space:]]downloads\.example$' /etc/hosts || echo '127.0.0.1 downloads.example' >> /etc/hosts
if [ ! -f "$here/run/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=downloads.example \
        -addext subjectAltName=DNS:downloads.example -keyout "$here/run/key.pem" -out "$here/run/cert.pem" 2>/dev/null
fi
if ! cmp -s "$here/run/cert.pem" /usr/local/share/ca-certificates/downloads-example.crt; then
    # Mono keeps a certificate it already holds under the same subject, so an earlier one goes first.
    rm -f "/usr/share/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$here/run/cert.pem").0"
    cp "$here/run/cert.pem" /usr/local/share/ca-certificates/downloads-example.crt
    update-ca-certificates >/dev/null 2>&1
fi
if ! { [ -f "$here/run/nginx.pid" ] && kill -0 "$(cat "$here/run/nginx.pid")" 2>/dev/null; }; then
    nginx -p "$here/" -c nginx.conf
fi
