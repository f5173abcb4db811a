#!/bin/sh
# Sets this machine up for the BackupCloud stand-in (run as root; running it again changes nothing):
# - /etc/hosts maps the servers' names to 127.0.0.1, and www.vendor.example (plain HTTP, port 80);
# - a self-signed certificate for those names (made once with openssl, kept in $BACKUPCLOUD_CERTS,
#   default /etc/backupcloud) is given to Mono's HttpListener for port 443 (httpcfg) and trusted
#   by Mono for the user that runs this script (cert-sync --user), root for the service and tests.
# Then start the server: mono bin/BackupCloud.exe [data folder] &
set -e

NAMES="auth01.backup.example bw01.backup.example rw01.backup.example auth01.example"
CERTS=${BACKUPCLOUD_CERTS:-/etc/backupcloud}

for name in $NAMES www.vendor.example; do
    if ! awk -v n="$name" '$1 == "127.0.0.1" { for (i = 2; i <= NF; i++) if ($i == n) f = 1 } END { exit !f }' /etc/hosts; then
        echo "127.0.0.1 $name" >> /etc/hosts
    fi
done

mkdir -p "$CERTS"
if [ ! -f "$CERTS/cert.pem" ] || [ ! -f "$CERTS/key.pvk" ]; then
    SAN=$(for name in $NAMES; do printf 'DNS:%s,' "$name"; done)
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=BackupCloud stand-in" \
        -addext "subjectAltName=${SAN%,}" -keyout "$CERTS/key.pem" -out "$CERTS/cert.pem" 2>/dev/null
    # Mono's HttpListener reads the key as PVK and the certificate as DER.
    openssl rsa -in "$CERTS/key.pem" -outform PVK -pvk-none -out "$CERTS/key.pvk" 2>/dev/null
    openssl x509 -in "$CERTS/cert.pem" -outform DER -out "$CERTS/cert.cer"
fi

httpcfg -del -port 443 >/dev/null 2>&1 || true
httpcfg -add -port 443 -pvk "$CERTS/key.pvk" -cert "$CERTS/cert.cer"
cert-sync --quiet --user "$CERTS/cert.pem"
